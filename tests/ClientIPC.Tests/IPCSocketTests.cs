/*
 * Tests of IPCSocket run against HotkeyService in the same process, on a port the system picks.
 * Each test registers, updates, unregisters or presses keys, then checks the result on the service
 * side by polling its held hotkeys and received messages with WaitFor, because replies arrive
 * asynchronously. HeartbeatTests and ResendTests check timing, which takes tens of seconds.
 * ResendTests plays the server itself over a bare listener, reading packets with PacketParser and
 * never answering, so the socket's requests go unanswered.
 */
using ClientIPC.PacketWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ClientIPC.Tests
{
    /// <summary>
    /// Each job of IPCSocket against the stand-in service, started in process on a free port.
    /// </summary>
    public class IPCSocketTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh service whose first
        /// link is ClientId 1, which strings such as "1:1=162+65" in HeldKeys rely on; Dispose
        /// stops it again.
        /// </summary>
        private readonly HotkeyService service = new HotkeyService(0);
        private readonly ConcurrentQueue<string> tips = new ConcurrentQueue<string>();

        public void Dispose()
        {
            service.Stop();
        }

        /// <summary>
        /// Polls the condition until it holds, for at most the given seconds.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            // The condition is checked before any wait, so one that already holds returns true at
            // once; otherwise it is polled every 20 ms, and false comes back once more than the
            // given seconds have passed, which is about 500 polls for the default of 10.
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        internal static HotkeyRequestInfo Info(int functionId, params int[] keys)
        {
            // The cold time is always 0, and the keys are copied into a new list, which the caller
            // may later change, as UpdateHotkeyGivesTheServiceTheNewKeys does.
            return new HotkeyRequestInfo("", functionId, keys.ToList(), 0, IPCUtils.GetTimeStampMs());
        }

        private IPCSocket NewSocket(int port)
        {
            IPCSocket socket = new IPCSocket(IPAddress.Loopback, port);
            socket.ShowMessageTip = (title, msg) => tips.Enqueue(msg);
            return socket;
        }

        /// <summary>
        /// A connected socket that holds function 1 on keys 162+65 and function 2 on key 13,
        /// returned only after IsRegisterSuccess is set; any failed step ends the test at that
        /// assert.
        /// </summary>
        private IPCSocket Registered()
        {
            IPCSocket socket = NewSocket(service.Port);
            Assert.True(socket.Connect());
            Assert.True(socket.RegisterHotkey(new List<HotkeyRequestInfo> { Info(1, 162, 65), Info(2, 13) }));
            Assert.True(WaitFor(() => socket.IsRegisterSuccess));
            return socket;
        }

        private string HeldKeys()
        {
            // The output is sorted by FunctionId so that registration order doesn't matter, each
            // key list keeps its own order, and it is empty when nothing is held: two functions of
            // client 1 give "1:1=162+65 1:2=13".
            return string.Join(" ", service.GetHotkeys().OrderBy(h => h.FunctionId).Select(h => h.ClientId + ":" + h.FunctionId + "=" + string.Join("+", h.KeyList)));
        }

        private bool Received(ActionType action)
        {
            // This matches on the Action number alone, over the messages of every client.
            return service.GetReceived().Any(m => (int)m["Action"] == (int)action);
        }

        [Fact]
        public void RegisterHotkeyIsHeldByTheServiceForThatClient()
        {
            Registered();

            // No wait is needed here, because the service stores the hotkeys before it sends the
            // answer that sets IsRegisterSuccess.
            Assert.Equal("1:1=162+65 1:2=13", HeldKeys());
        }

        [Fact]
        public void KeyPressCallsOnHotkeyPressedAndIsAcknowledged()
        {
            IPCSocket socket = Registered();
            ConcurrentQueue<int> pressed = new ConcurrentQueue<int>();
            socket.OnHotkeyPressed = functionId => pressed.Enqueue(functionId);

            // A match needs exactly the same set of keys, in any order: "162 13" matches nothing,
            // while "65 162" matches function 1.
            Assert.Equal(0, service.PressKeys("162 13"));
            Assert.Equal(1, service.PressKeys("65 162"));

            Assert.True(WaitFor(() => Received(ActionType.CLIENT_ON_HOTKEY_PRESSED_RESPONSE)));
            // The link keeps order, so a call for the first line would have come before the ack.
            Assert.Equal(new[] { 1 }, pressed.ToArray());
            socket.DisConnect();
        }

        [Fact]
        public void UpdateHotkeyGivesTheServiceTheNewKeys()
        {
            IPCSocket socket = Registered();

            Assert.True(socket.UpdateHotkey(1, new List<int> { 17, 70 }, 100));
            // The first update keeps function 2 on key 13, and the list overload then changes only
            // function 2.
            Assert.True(WaitFor(() => HeldKeys() == "1:1=17+70 1:2=13"));
            Assert.True(socket.UpdateHotkey(new List<HotkeyRequestInfo> { Info(2, 18, 71) }));
            Assert.True(WaitFor(() => HeldKeys() == "1:1=17+70 1:2=18+71"));

            // The old key sets no longer match anything, and only the new set of function 2 does.
            Assert.Equal(0, service.PressKeys("162 65"));
            Assert.Equal(0, service.PressKeys("13"));
            Assert.Equal(1, service.PressKeys("71 18"));

            // The caller changes the keys of the info object, or of the key list, it registered.
            HotkeyRequestInfo info = Info(3, 20);
            Assert.True(socket.RegisterHotkey(new List<HotkeyRequestInfo> { info }));
            info.KeyList.Add(21);
            Assert.True(socket.UpdateHotkey(new List<HotkeyRequestInfo> { info }));
            Assert.True(WaitFor(() => HeldKeys() == "1:1=17+70 1:2=18+71 1:3=20+21"));
            info.KeyList.Add(22);
            // This passes the same list object that was registered and already updated, now with a
            // third key.
            Assert.True(socket.UpdateHotkey(3, info.KeyList, 0));
            Assert.True(WaitFor(() => HeldKeys() == "1:1=17+70 1:2=18+71 1:3=20+21+22"));
            socket.DisConnect();
        }

        [Fact]
        public void UnRegisterHotkeyDropsOneThenAll()
        {
            IPCSocket socket = Registered();

            Assert.True(socket.UnRegisterHotkey(1));
            // Dropping function 1 leaves function 2, and the call without an argument then drops
            // the rest.
            Assert.True(WaitFor(() => HeldKeys() == "1:2=13"));
            Assert.True(socket.UnRegisterHotkey());
            Assert.True(WaitFor(() => HeldKeys() == ""));
            socket.DisConnect();
        }

        [Fact]
        public void StoppingTheServiceRaisesOnDisconned()
        {
            IPCSocket socket = Registered();
            ManualResetEventSlim disconnected = new ManualResetEventSlim();
            socket.OnDisconned += () => disconnected.Set();

            // Stopping closes the link from the service side; the event is expected within 10
            // seconds, and Dispose calls Stop once more.
            service.Stop();

            Assert.True(disconnected.Wait(10000));
        }

        [Fact]
        public void ErrorPathsReturnFalseOrShowATip()
        {
            // Binding to port 0 and stopping again gives a port on which nothing listens, so
            // Connect is expected to return false.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.False(NewSocket(closedPort).Connect());

            IPCSocket socket = NewSocket(service.Port);
            Assert.True(socket.Connect());
            Assert.True(socket.DisConnect());
            Assert.False(socket.DisConnect());
            // Exactly one tip is expected, from the second DisConnect, so neither Connect nor the
            // first DisConnect may show one.
            Assert.Equal(new[] { "连接已断开，请勿重复尝试！" }, tips.ToArray());

            // A socket that never connected shows a tip instead of sending, and the service
            // records no register request.
            NewSocket(service.Port).RegisterHotkey(new List<HotkeyRequestInfo> { Info(1, 13) });
            Assert.Equal("未连接，请先尝试连接操作。", tips.Last());
            Assert.False(Received(ActionType.CLIENT_REGISTER_REQUEST));
        }

        [Fact]
        public void TestSendMessageSendsAFramedPacketAsIs()
        {
            IPCSocket socket = NewSocket(service.Port);
            Assert.True(socket.Connect());
            // ClientId 7 and timestamp 123 are arbitrary values in the body; the service parses
            // the framed bytes and records the object, which must equal the body exactly.
            string body = JsonConvert.SerializeObject(new HeartbeatMessage(ActionType.CLIENT_HEARTBEAT_REQUEST, 7, 123));
            byte[] bytes = Encoding.ASCII.GetBytes(body);

            Assert.True(socket.TestSendMessage(new PacketMessage(new PacketHead(0, bytes.Length), bytes).RawData));

            Assert.True(WaitFor(() => service.GetReceived().Any(m => JToken.DeepEquals(m, JObject.Parse(body)))));
            socket.DisConnect();
        }
    }

    public class HeartbeatTests
    {
        [Fact]
        public void IdleLinkSendsAHeartbeatAfterThirtySecondsAndItIsAnswered()
        {
            HotkeyService service = new HotkeyService(0);
            IPCSocket socket = new IPCSocket(IPAddress.Loopback, service.Port);
            ConcurrentQueue<string> texts = new ConcurrentQueue<string>();
            socket.SetText = text => texts.Enqueue(text);
            Stopwatch stopwatch = Stopwatch.StartNew();
            Assert.True(socket.Connect());

            // The wait is 40 seconds because no heartbeat is expected before about 30 seconds of
            // idle, and the range checked next allows 29 to 40.
            Assert.True(IPCSocketTests.WaitFor(() => service.GetReceived().Any(m => (int)m["Action"] == (int)ActionType.CLIENT_HEARTBEAT_REQUEST), 40));
            Assert.InRange(stopwatch.Elapsed.TotalSeconds, 29, 40);
            // This expects the SetText line for the reply to carry Action followed directly by
            // ClientId 1, the first ClientId of this fresh service.
            string answer = "\"Action\":" + (int)ActionType.SERVER_HEARTBEAT_RESPONSE + ",\"ClientId\":1";
            Assert.True(IPCSocketTests.WaitFor(() => texts.Any(t => t.StartsWith("收到消息：") && t.Contains(answer))));
            socket.DisConnect();
            service.Stop();
        }
    }

    public class ResendTests
    {
        [Fact]
        public void UnansweredRegisterRequestIsSentAgainAfterTheTimeout()
        {
            // With a bare listener nothing answers the requests, so the register and unregister
            // requests both go unanswered and are sent again.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPCSocket socket = new IPCSocket(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(socket.Connect());
            NetworkStream stream = listener.AcceptTcpClient().GetStream();
            PacketParser parser = new PacketParser();
            List<long> registerTimes = new List<long>();
            List<string> unregistered = new List<string>();
            Stopwatch stopwatch = Stopwatch.StartNew();

            socket.RegisterHotkey(new List<HotkeyRequestInfo> { IPCSocketTests.Info(1, 13), IPCSocketTests.Info(2, 27) });
            socket.UnRegisterHotkey(1);
            byte[] buffer = new byte[1024];
            // A read that sees nothing for 10 seconds throws instead of hanging, so a missing
            // resend fails the test.
            stream.ReadTimeout = 10000;
            while (registerTimes.Count < 2 || unregistered.Count < 2)
            {
                parser.PushData(buffer, stream.Read(buffer, 0, buffer.Length));
                PacketMessage packet;
                while ((packet = parser.TryParseMessage()) != null)
                {
                    JObject message = JObject.Parse(Encoding.ASCII.GetString(packet.MsgContent));
                    if ((int)message["Action"] == (int)ActionType.CLIENT_REGISTER_REQUEST)
                    {
                        registerTimes.Add(stopwatch.ElapsedMilliseconds);
                    }
                    else
                    {
                        Assert.Equal((int)ActionType.CLIENT_UNREGISTER_REQUEST, (int)message["Action"]);
                        unregistered.Add(string.Join(",", message["HotKeyInfoList"].Select(h => (int)h["FunctionId"])));
                    }
                }
            }

            // The second register request is expected 4.5 to 8 seconds after the first.
            Assert.InRange(registerTimes[1] - registerTimes[0], 4500, 8000);
            // The unregister resend asks again for function 1 alone; function 2 stays registered.
            Assert.Equal(new[] { "1", "1" }, unregistered);
            socket.DisConnect();
            listener.Stop();
        }
    }
}
