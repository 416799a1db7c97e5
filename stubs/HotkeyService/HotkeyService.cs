// A stand-in for the hotkey helper service, which is not part of this project. It speaks
// IPCSocket's protocol over loopback and takes lines of key codes in place of a keyboard hook.
using ClientIPC.PacketWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ClientIPC
{
    /// <summary>
    /// Listens on 127.0.0.1, gives each link its own ClientId, keeps the hotkeys that clients
    /// register, answers their requests and tells a client when a key-press line matches one of
    /// its hotkeys.
    /// </summary>
    public class HotkeyService
    {
        private const int BUFFER_SIZE = 1024;

        private readonly TcpListener listener;
        private readonly object locker = new object();
        private readonly Dictionary<int, User> users = new Dictionary<int, User>();
        private readonly List<HotkeyInfo> hotkeys = new List<HotkeyInfo>();
        private readonly List<JObject> received = new List<JObject>();
        private int lastClientId = 0;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Starts listening on 127.0.0.1:port; port 0 takes any free port.
        /// </summary>
        public HotkeyService(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptAsync();
        }

        /// <summary>
        /// Stops listening and closes every link.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (locker)
            {
                foreach (User user in users.Values)
                {
                    user.Close();
                }
                users.Clear();
            }
        }

        /// <summary>
        /// The hotkeys held, of every client.
        /// </summary>
        public List<HotkeyInfo> GetHotkeys()
        {
            lock (locker)
            {
                return new List<HotkeyInfo>(hotkeys);
            }
        }

        /// <summary>
        /// Every message received, of every client, in order.
        /// </summary>
        public List<JObject> GetReceived()
        {
            lock (locker)
            {
                return new List<JObject>(received);
            }
        }

        /// <summary>
        /// Takes a line of key codes held down together, such as "162 65", and notifies the
        /// client of every hotkey whose keys are exactly those. Returns how many were notified.
        /// </summary>
        public int PressKeys(string line)
        {
            HashSet<int> keys = new HashSet<int>();
            foreach (string part in line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int key;
                if (!int.TryParse(part, out key))
                {
                    keys.Clear();
                    break;
                }
                keys.Add(key);
            }
            if (keys.Count == 0)
            {
                System.Console.WriteLine("Not a line of key codes, skipped: " + line);
                return 0;
            }

            List<HotkeyInfo> pressed = GetHotkeys().Where(h => h.KeyList != null && keys.SetEquals(h.KeyList)).ToList();
            foreach (HotkeyInfo hotkey in pressed)
            {
                Send(hotkey.ClientId, new OnHotkeyPressedMessage(ActionType.SERVER_ON_HOTKEY_PRESSED_NOTIFY, hotkey.ClientId, hotkey.FunctionId, "", IPCUtils.GetTimeStampMs()));
            }
            if (pressed.Count == 0)
            {
                System.Console.WriteLine("No hotkey matches: " + line);
            }
            return pressed.Count;
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    TcpClient tcpClient = await listener.AcceptTcpClientAsync();
                    User user;
                    lock (locker)
                    {
                        user = new User(++lastClientId, tcpClient, BUFFER_SIZE);
                        users.Add(user.userId, user);
                    }
                    System.Console.WriteLine(string.Format("Client {0} connected", user.userId));
                    _ = ReadAsync(user);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Stopped listening: " + e.Message);
            }
        }

        private async Task ReadAsync(User user)
        {
            try
            {
                int count;
                while ((count = await user.ns.ReadAsync(user.buffer, 0, BUFFER_SIZE)) > 0)
                {
                    user.parser.PushData(user.buffer, count);
                    PacketMessage packet;
                    while ((packet = user.parser.TryParseMessage()) != null)
                    {
                        Handle(user.userId, Encoding.ASCII.GetString(packet.MsgContent));
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("Client {0} read failed: {1}", user.userId, e.Message));
            }
            System.Console.WriteLine(string.Format("Client {0} disconnected", user.userId));
            lock (locker)
            {
                users.Remove(user.userId);
                hotkeys.RemoveAll(h => h.ClientId == user.userId);
            }
            user.Close();
        }

        private void Handle(int clientId, string messageString)
        {
            System.Console.WriteLine(string.Format("Client {0} -> {1}", clientId, messageString));
            try
            {
                JObject messageObject = JsonConvert.DeserializeObject<JObject>(messageString);
                lock (locker)
                {
                    received.Add(messageObject);
                }
                ActionType action = (ActionType)(int)messageObject["Action"];
                switch (action)
                {
                    case ActionType.CLIENT_REGISTER_REQUEST:
                    case ActionType.CLIENT_REG_UPDATE_REQUEST:
                        bool register = action == ActionType.CLIENT_REGISTER_REQUEST;
                        List<HotkeyResponseInfo> kept = Keep(clientId, messageObject.ToObject<HotkeySettingRequsetMessage>().HotKeyInfoList, register);
                        Send(clientId, new HotkeySettingResponseMessage(register ? ActionType.SERVER_REGISTER_RESPONSE : ActionType.SERVER_REG_UPDATE_RESPONSE, clientId, kept, IPCUtils.GetTimeStampMs()));
                        break;
                    case ActionType.CLIENT_UNREGISTER_REQUEST:
                        List<HotkeyResponseInfo> dropped = Drop(clientId, messageObject.ToObject<HotkeySettingRequsetMessage>().HotKeyInfoList);
                        Send(clientId, new HotkeySettingResponseMessage(ActionType.SERVER_UNREGISTER_RESPONSE, clientId, dropped, IPCUtils.GetTimeStampMs()));
                        break;
                    case ActionType.CLIENT_HEARTBEAT_REQUEST:
                        Send(clientId, new HeartbeatMessage(ActionType.SERVER_HEARTBEAT_RESPONSE, clientId, IPCUtils.GetTimeStampMs()));
                        break;
                    case ActionType.CLIENT_ON_HOTKEY_PRESSED_RESPONSE:
                        OnHotkeyPressedMessage ack = messageObject.ToObject<OnHotkeyPressedMessage>();
                        System.Console.WriteLine(string.Format("Client {0} acknowledged function {1}: {2}", clientId, ack.FunctionId, ack.Content));
                        break;
                    default:
                        System.Console.WriteLine("Unknown action: " + action);
                        break;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Handle error: " + e.Message);
            }
        }

        /// <summary>
        /// Keeps each entry for the client. A register replaces the entry of the same FunctionId
        /// with a new token; an update sets its keys and cold time.
        /// </summary>
        private List<HotkeyResponseInfo> Keep(int clientId, List<HotkeyRequestInfo> list, bool replace)
        {
            List<HotkeyResponseInfo> answers = new List<HotkeyResponseInfo>();
            lock (locker)
            {
                foreach (HotkeyRequestInfo request in list)
                {
                    HotkeyInfo hotkey = hotkeys.Find(h => h.ClientId == clientId && h.FunctionId == request.FunctionId);
                    if (hotkey == null || replace)
                    {
                        hotkeys.Remove(hotkey);
                        hotkey = new HotkeyInfo(Guid.NewGuid().ToString("N"), clientId, request.FunctionId, request.KeyList, request.ColdTime, IPCUtils.GetTimeStampMs());
                        hotkeys.Add(hotkey);
                    }
                    else
                    {
                        hotkey.KeyList = request.KeyList;
                        hotkey.ColdTime = request.ColdTime;
                    }
                    answers.Add(new HotkeyResponseInfo(hotkey.FunctionId, hotkey.Token, hotkey.ColdTime, "OK", IPCUtils.GetTimeStampMs()));
                }
            }
            return answers;
        }

        /// <summary>
        /// Drops each listed function of the client and answers for those it held.
        /// </summary>
        private List<HotkeyResponseInfo> Drop(int clientId, List<HotkeyRequestInfo> list)
        {
            List<HotkeyResponseInfo> answers = new List<HotkeyResponseInfo>();
            lock (locker)
            {
                foreach (HotkeyRequestInfo request in list)
                {
                    HotkeyInfo hotkey = hotkeys.Find(h => h.ClientId == clientId && h.FunctionId == request.FunctionId);
                    if (hotkey != null)
                    {
                        hotkeys.Remove(hotkey);
                        answers.Add(new HotkeyResponseInfo(hotkey.FunctionId, hotkey.Token, hotkey.ColdTime, "Unregistered", IPCUtils.GetTimeStampMs()));
                    }
                }
            }
            return answers;
        }

        /// <summary>
        /// Writes one message to the client's link in a packet, as IPCSocket.SendMessage does.
        /// </summary>
        private void Send(int clientId, object message)
        {
            string content = JsonConvert.SerializeObject(message);
            System.Console.WriteLine(string.Format("Client {0} <- {1}", clientId, content));
            try
            {
                byte[] bytes = Encoding.ASCII.GetBytes(content);
                PacketMessage packet = new PacketMessage(new PacketHead(0, bytes.Length), bytes);
                User user;
                lock (locker)
                {
                    user = users[clientId];
                }
                lock (user)
                {
                    user.ns.Write(packet.RawData, 0, packet.Length);
                    user.ns.Flush();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(string.Format("Send to client {0} failed: {1}", clientId, e.Message));
            }
        }
    }
}
