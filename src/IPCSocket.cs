/*
 * Keeps a TCP connection to a hotkey server and a local table of hotkey entries keyed by
 * FunctionId, which it registers, updates and unregisters by sending JSON messages wrapped in
 * PacketMessage frames. Connect must run first: it opens the socket, starts the asynchronous read
 * loop in ReceiveTcpMessage and starts a 30-second heartbeat. Each register, update, unregister or
 * heartbeat request starts a one-shot 5-second timer that resends it until the matching server
 * response arrives, when ParseMessageAction stops that timer and zeroes its counter. Incoming
 * frames are decoded as ASCII JSON, dispatched on their numeric Action, and used to store the
 * server's ClientId and per-entry Tokens, drop unregistered entries, or raise OnHotkeyPressed and
 * answer it. Caller threads, timer threads and the receive callback all reach the table, and its
 * writes take hotkeyInfoDictionaryLocker.
 */
using ClientIPC.PacketWrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;

namespace ClientIPC
{
    public class IPCSocket
    {
        public delegate void SetTextBoxContentDelegate(string str);
        public delegate void ShowMessageDelegate(string title, string msg);
        public delegate void OnHotkeyPressedDelegate(int functionId);
        public delegate void SocketDisconnectedDelegate();

        /// <summary>
        /// Raised when a read returns zero bytes, and from the read-failure catch whether or not
        /// the disconnect was manual; in the zero-byte case it fires before DisConnect closes the
        /// socket.
        /// </summary>
        public event SocketDisconnectedDelegate OnDisconned;
        /// <summary>
        /// Size of each read chunk handed to BeginRead; a frame longer than this arrives over
        /// several reads, each pushed to the parser in turn.
        /// </summary>
        private readonly int BUFFER_SIZE = 1024;

        private const int SEND_HEARTBEAT_INTERVAL = 30000;//发送心跳包间隔时间：单位毫秒
        private const int RESPONSE_TIME_OUT = 5000;//超时未响应时间：单位毫秒
        /// <summary>
        /// With the &gt; MAX_RESEND_TIMES + 1 test in the Elapsed handlers, a request is resent on
        /// timeouts 1 through 6 and dropped on the 7th: one send plus six resends, with the last
        /// timeout about 35 seconds after the first send.
        /// </summary>
        private const int MAX_RESEND_TIMES = 5;//超时未响应重发次数

        /// <summary>
        /// These callbacks are called from timer Elapsed handlers and from the socket read callback
        /// as well as from the caller's thread, so UI handlers may run off the UI thread.
        /// </summary>
        public SetTextBoxContentDelegate SetText;
        public ShowMessageDelegate ShowMessageTip;
        public OnHotkeyPressedDelegate OnHotkeyPressed;

        /// <summary>
        /// Set by Connect and cleared by DisConnect; null is how SendMessage, TestSendMessage and
        /// DisConnect tell there is no connection.
        /// </summary>
        private User userClient;
        private IPAddress localAddress;
        /// <summary>
        /// -1 marks an unset port; Connect refuses to open a socket while it holds this value.
        /// </summary>
        private int tcpPort = -1;
        /// <summary>
        /// Stays -1 until a register response sets it from the server's ClientId; every outgoing
        /// message carries the current value, so requests sent before that carry -1.
        /// </summary>
        private int clientId = -1;
        /// <summary>
        /// Cleared by Connect and set by DisConnect; the receive catch uses it to tell a read
        /// failure from the pending read that fails once DisConnect has closed the connection.
        /// </summary>
        private bool isDisconnectManually = false;
        /// <summary>
        /// Id of the running process, sent with every hotkey setting request.
        /// </summary>
        private int processId = System.Diagnostics.Process.GetCurrentProcess().Id;
        /// <summary>
        /// Set true by a register response processed without error; nothing shown here sets it back
        /// to false, DisConnect included.
        /// </summary>
        private bool isRegisterSuccess = false;
        public bool IsRegisterSuccess { get { return isRegisterSuccess; } }
        /// <summary>
        /// Fixed to Windows and sent with each setting request.
        /// </summary>
        private Platform platformId = Platform.Windows;
        /// <summary>
        /// Lock object for hotkeyInfoDictionary; table writes, ToList snapshots and the unregister
        /// send-then-remove steps hold it.
        /// </summary>
        private readonly object hotkeyInfoDictionaryLocker = new object();
        /// <summary>
        /// Keyed by FunctionId, one entry per id, so Add on an id already present throws
        /// ArgumentException.
        /// </summary>
        private Dictionary<int, HotkeyRequestInfo> hotkeyInfoDictionary;

        //1, dictionary存储快捷键信息
        //3，timer1, 发送心跳, 30秒间隔
        //4，timer2, 服务器返回心跳Response, 超时5秒，重发5次
        //5，timer3, 服务器返回注册Response，超时5秒，重发5次
        //6，timer4, 服务器返回更新Response，超时5秒，重发5次
        //7，timer5, 服务器返回取消注册Response，超时5秒，重发5次

        //每30秒发送心跳消息
        private System.Timers.Timer sendHeartbeatTimer;
        //发送Heartbeat request时间，时间差如果超过5秒没得到response，则再次发送，累计如果发送5次没有返回则提示失败
        private System.Timers.Timer heartbeatResponseTimer;
        /// <summary>
        /// Each counter goes up on every timeout and is set back to 0 when it passes the limit or
        /// when a response stops the timer, so every request gets the full number of resends.
        /// </summary>
        private int heartbeatResponseTimerCount = 0;
        //发送Register request时间，时间差如果超过5秒没得到response，则再次发送，累计如果发送5次没返回则提示失败
        private System.Timers.Timer registerResponseTimer;
        private int registerResponseTimerCount = 0;
        //发送RegisterUpdate request时间，时间差如果超过5秒没得到response，则再次发送，累计如果发送5次没返回则提示失败
        private System.Timers.Timer regUpdateResponseTimer;
        private int regUpdateResponseTimerCount = 0;
        //发送UnRegister request时间，时间差如果超过5秒没得到response，则再次发送，累计如果发送5次没返回则提示失败
        private System.Timers.Timer unregisterResponseTimer;
        private int unregisterResponseTimerCount = 0;
        /// <summary>
        /// The entries of the last unregister request, which its resends carry.
        /// </summary>
        private List<HotkeyRequestInfo> unregisterRequestList = new List<HotkeyRequestInfo>();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ipAddress">服务器IP地址</param> 
        /// <param name="port">服务器端口号</param>
        /// <param name="list">初始需注册快捷键列表</param>
        public IPCSocket(IPAddress ipAddress, int port, List<HotkeyRequestInfo> list = null)
        {
            localAddress = ipAddress;
            tcpPort = port;
            hotkeyInfoDictionary = new Dictionary<int, HotkeyRequestInfo>();

            // A duplicate FunctionId in list makes Add throw, and the constructor has no catch, so
            // construction fails.
            if (list != null && list.Count > 0)
            {
                foreach (HotkeyRequestInfo hotkeyInfo in list)
                {
                    lock (hotkeyInfoDictionaryLocker)
                    {
                        hotkeyInfoDictionary.Add(hotkeyInfo.FunctionId, hotkeyInfo);
                    }
                }
            }

            // Timers are only created here, not started; Connect starts the heartbeat and each
            // send starts its own response timer, so constructing sends nothing.
            InitTimers();
        }

        /// <summary>
        /// 初始化定时器
        /// </summary>
        private void InitTimers()
        {
            //每30秒发送心跳消息
            sendHeartbeatTimer = new System.Timers.Timer();
            // AutoReset keeps its default of true, so this timer fires every 30 seconds until
            // DisConnect stops it.
            sendHeartbeatTimer.Interval = SEND_HEARTBEAT_INTERVAL;
            sendHeartbeatTimer.Elapsed += new ElapsedEventHandler(sendHeartbeatTimer_Elapsed);
            //发送Heartbeat request时间，时间差如果超过5秒没得到response，则再次发送，累计如果发送5次没有返回则提示失败
            heartbeatResponseTimer = new System.Timers.Timer();
            // One-shot: it runs only after a send calls Start, and each resend from its handler
            // calls Start again.
            heartbeatResponseTimer.AutoReset = false;
            heartbeatResponseTimer.Interval = RESPONSE_TIME_OUT;
            heartbeatResponseTimer.Elapsed += new ElapsedEventHandler(heartbeatResponseTimer_Elapsed);
            //发送Register request时间，时间差如果超过5秒没得到response，则再次发送，累计如果发送5次没返回则提示失败
            registerResponseTimer = new System.Timers.Timer();
            registerResponseTimer.AutoReset = false;
            registerResponseTimer.Interval = RESPONSE_TIME_OUT;
            registerResponseTimer.Elapsed += new ElapsedEventHandler(registerResponseTimer_Elapsed);
            //发送RegisterUpdate request时间，时间差如果超过5秒没得到response，则再次发送，累计如果发送5次没返回则提示失败
            regUpdateResponseTimer = new System.Timers.Timer();
            regUpdateResponseTimer.AutoReset = false;
            regUpdateResponseTimer.Interval = RESPONSE_TIME_OUT;
            regUpdateResponseTimer.Elapsed += new ElapsedEventHandler(regUpdateResponseTimer_Elapsed);
            //发送UnRegister request时间，时间差如果超过5秒没得到response，则再次发送，累计如果发送5次没返回则提示失败
            unregisterResponseTimer = new System.Timers.Timer();
            unregisterResponseTimer.AutoReset = false;
            unregisterResponseTimer.Interval = RESPONSE_TIME_OUT;
            unregisterResponseTimer.Elapsed += new ElapsedEventHandler(unregisterResponseTimer_Elapsed);
        }

        /// <summary>
        /// sendHeartbeatTimer定时器到时间
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void sendHeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Each tick sends a fresh heartbeat even while an earlier one is still being retried;
            // SendHeartbeatRequest does not reset the shared counter.
            SendHeartbeatRequest();
        }
        /// <summary>
        /// registerResponseTimer定时器到时间
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void registerResponseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            registerResponseTimerCount++;
            // Example: the first six timeouts take the count to 1 through 6 and each resends,
            // restarting this timer through SendHotkeySettingRequest; the 7th sets it to 0 and
            // returns without Start, so the timer stays stopped until the next register request.
            if (registerResponseTimerCount > MAX_RESEND_TIMES + 1)
            {
                registerResponseTimerCount = 0;
                return;
            }
            // The resend carries the whole current table, snapshotted under the lock, so entries
            // added since the first request go out too.
            lock (hotkeyInfoDictionaryLocker)
            {
                SendHotkeySettingRequest(ActionType.CLIENT_REGISTER_REQUEST, hotkeyInfoDictionary.Values.ToList<HotkeyRequestInfo>());
            }
        }
        /// <summary>
        /// regUpdateResponseTimer定时器到时间
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void regUpdateResponseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            regUpdateResponseTimerCount++;
            if (regUpdateResponseTimerCount > MAX_RESEND_TIMES + 1)
            {
                regUpdateResponseTimerCount = 0;
                return;
            }
            // Like the register resend, this sends the whole table, even when the update being
            // retried was a single entry from UpdateHotkey(int, ...).
            lock (hotkeyInfoDictionaryLocker)
            {
                SendHotkeySettingRequest(ActionType.CLIENT_REG_UPDATE_REQUEST, hotkeyInfoDictionary.Values.ToList<HotkeyRequestInfo>());
            }
        }
        /// <summary>
        /// unregisterResponseTimer定时器到时间
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void unregisterResponseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            unregisterResponseTimerCount++;
            if (unregisterResponseTimerCount > MAX_RESEND_TIMES + 1)
            {
                unregisterResponseTimerCount = 0;
                return;
            }
            // UnRegisterHotkey has already removed the entries it sent from the table, so this
            // resend carries the entries of the last unregister request, not the table.
            SendHotkeySettingRequest(ActionType.CLIENT_UNREGISTER_REQUEST, unregisterRequestList);
        }
        /// <summary>
        /// heartbeatResponseTimer定时器到时间
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void heartbeatResponseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            heartbeatResponseTimerCount++;
            // Same count rule as registration; SendHeartbeatRequest restarts this timer, so the
            // chain ends only at the 7th timeout or when a heartbeat response zeroes the count.
            if (heartbeatResponseTimerCount > MAX_RESEND_TIMES + 1)
            {
                heartbeatResponseTimerCount = 0;
                return;
            }
            SendHeartbeatRequest();
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            try
            {
                // Cleared first so a failure on the new connection is reported as a failure and
                // not as a manual disconnect.
                isDisconnectManually = false;

                // Both values come from the constructor; with a null address or port -1 no socket
                // is tried.
                if (localAddress != null && tcpPort != -1)
                {
                    TcpClient tcpClient = new TcpClient();
                    // Connect blocks until connected or throws; a refused or unreachable server
                    // lands in the catch and returns false with no timer started.
                    tcpClient.Connect(localAddress, tcpPort);

                    if (tcpClient != null)
                    {
                        // The wrapper gets id -1 and a buffer of BUFFER_SIZE bytes;
                        // ReceiveTcpMessage reads through its ns, buffer and parser.
                        userClient = new User(-1, tcpClient, BUFFER_SIZE);
                    }

                    // Starts the read loop: ReceiveTcpMessage issues the next BeginRead after
                    // handling each chunk, so one read is outstanding at a time.
                    userClient.ns.BeginRead(userClient.buffer, 0, BUFFER_SIZE, new AsyncCallback(ReceiveTcpMessage), userClient);

                    //send heartbeat reques every 30 seconds.
                    sendHeartbeatTimer.Start();
                }
                else
                {
                    ShowMessageTip("提示", "连接失败！");
                    return false;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("连接失败:" + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 断开服务器
        /// </summary>
        /// <returns></returns>
        public bool DisConnect()
        {
            try
            {
                // Set before closing, so the read callback that then fails reports a normal
                // disconnect instead of calling DisConnect again.
                isDisconnectManually = true;
                if (userClient != null)
                {
                    userClient.Close();
                    userClient = null;
                    // Only the heartbeat timer is stopped here; a response timer already running
                    // can still fire, and its resend then finds userClient null in SendMessage.
                    sendHeartbeatTimer.Stop();
                }
                else
                {
                    // A second call, with no connection left, shows this tip and returns false.
                    ShowMessageTip("提示", "连接已断开，请勿重复尝试！");
                    return false;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("断开连接失败:" + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 快捷键注册接口，可在此接口同时注册多个快捷键信息
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public bool RegisterHotkey(List<HotkeyRequestInfo> list = null)
        {
            try
            {
                // Entries go into the table before anything is sent; a duplicate FunctionId throws
                // on Add, the catch returns false, entries added before it stay, and no request
                // goes out.
                if (list != null && list.Count > 0)
                {
                    foreach (HotkeyRequestInfo hotkeyInfo in list)
                    {
                        lock (hotkeyInfoDictionaryLocker)
                        {
                            hotkeyInfoDictionary.Add(hotkeyInfo.FunctionId, hotkeyInfo);
                        }
                    }
                }

                // The request carries the whole table, including earlier entries, and a null or
                // empty list simply resends the table; with an empty table nothing is sent and the
                // call still returns true.
                if (hotkeyInfoDictionary.Count > 0)
                {
                    SendHotkeySettingRequest(ActionType.CLIENT_REGISTER_REQUEST, hotkeyInfoDictionary.Values.ToList<HotkeyRequestInfo>());
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("RegisterHotkey error: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 快捷键修改接口
        /// </summary>
        /// <param name="functionId"></param>
        /// <param name="keyList"></param>
        /// <param name="codeTime"></param>
        /// <returns></returns>
        public bool UpdateHotkey(int functionId, List<int> keyList, int codeTime)
        {
            try
            {
                // An existing entry is changed in place, so other references to that entry see the
                // new values; an unknown id gets a new entry. A null keyList makes the copy below
                // throw and the catch returns false.
                if (hotkeyInfoDictionary.ContainsKey(functionId))
                {
                    lock (hotkeyInfoDictionaryLocker)
                    {
                        // The copy is made before the old list is cleared, as keyList may be that
                        // same list. A new list replaces the old one, so the caller's keyList is
                        // not kept by reference.
                        List<int> newKeyList = new List<int>(keyList);
                        hotkeyInfoDictionary[functionId].KeyList.Clear();
                        hotkeyInfoDictionary[functionId].KeyList = newKeyList;
                        // codeTime is stored as ColdTime, and the timestamp is taken now, not from
                        // the caller.
                        hotkeyInfoDictionary[functionId].ColdTime = codeTime;
                        hotkeyInfoDictionary[functionId].TimeStamp = IPCUtils.GetTimeStampMs();
                    }

                    // Only this entry is sent; if it times out, the resend in
                    // regUpdateResponseTimer_Elapsed sends the whole table instead.
                    List<HotkeyRequestInfo> hotkeyInfoList = new List<HotkeyRequestInfo>();
                    hotkeyInfoList.Add(hotkeyInfoDictionary[functionId]);
                    SendHotkeySettingRequest(ActionType.CLIENT_REG_UPDATE_REQUEST, hotkeyInfoList);
                }
                else
                {
                    // An unknown id is added and sent as an update request, not a register
                    // request, so its answer goes through ProcessRegUpdateResponse.
                    HotkeyRequestInfo hotkeyInfo = new HotkeyRequestInfo("", functionId, keyList, codeTime, IPCUtils.GetTimeStampMs());
                    lock (hotkeyInfoDictionaryLocker)
                    {
                        hotkeyInfoDictionary.Add(hotkeyInfo.FunctionId, hotkeyInfo);
                    }

                    List<HotkeyRequestInfo> hotkeyInfoList = new List<HotkeyRequestInfo>();
                    hotkeyInfoList.Add(hotkeyInfo);
                    SendHotkeySettingRequest(ActionType.CLIENT_REG_UPDATE_REQUEST, hotkeyInfoList);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("UpdateHotkey error: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 快捷键修改接口
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public bool UpdateHotkey(List<HotkeyRequestInfo> list)
        {
            try
            {
                // A null list throws here and the catch returns false. Unlike the single-entry
                // overload, ColdTime and TimeStamp come from each incoming item.
                foreach (HotkeyRequestInfo hotkeyInfo in list)
                {
                    if (hotkeyInfoDictionary.ContainsKey(hotkeyInfo.FunctionId))
                    {
                        lock (hotkeyInfoDictionaryLocker)
                        {
                            // hotkeyInfo may be the entry itself, so its keys are copied first.
                            List<int> newKeyList = new List<int>(hotkeyInfo.KeyList);
                            hotkeyInfoDictionary[hotkeyInfo.FunctionId].KeyList.Clear();
                            hotkeyInfoDictionary[hotkeyInfo.FunctionId].KeyList = newKeyList;
                            hotkeyInfoDictionary[hotkeyInfo.FunctionId].ColdTime = hotkeyInfo.ColdTime;
                            hotkeyInfoDictionary[hotkeyInfo.FunctionId].TimeStamp = hotkeyInfo.TimeStamp;
                        }
                    }
                    else
                    {
                        lock (hotkeyInfoDictionaryLocker)
                        {
                            // The caller's object itself is stored, so later changes the caller
                            // makes to it change the table entry.
                            hotkeyInfoDictionary.Add(hotkeyInfo.FunctionId, hotkeyInfo);
                        }
                    }
                }
                // The request carries the whole table, entries not in list included; an empty list
                // still sends the current table.
                SendHotkeySettingRequest(ActionType.CLIENT_REG_UPDATE_REQUEST, hotkeyInfoDictionary.Values.ToList<HotkeyRequestInfo>());
            }
            catch (Exception e)
            {
                System.Console.WriteLine("UpdateHotkey error: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 取消快捷键注册接口
        /// </summary>
        /// <param name="functionId"></param>
        /// <returns></returns>
        public bool UnRegisterHotkey(int functionId)
        {
            try
            {
                // An unknown id sends nothing and returns true.
                if (hotkeyInfoDictionary.ContainsKey(functionId))
                {
                    lock (hotkeyInfoDictionaryLocker)
                    {
                        List<HotkeyRequestInfo> list = new List<HotkeyRequestInfo>();
                        list.Add(hotkeyInfoDictionary[functionId]);
                        // The request is sent before Remove, and SendHotkeySettingRequest keeps
                        // this one-entry list for resends, so the entry can leave the table at
                        // once.
                        SendHotkeySettingRequest(ActionType.CLIENT_UNREGISTER_REQUEST, list);
                        hotkeyInfoDictionary.Remove(functionId);
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("UnRegisterHotkey error: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 取消所有快捷键注册接口
        /// </summary>
        /// <returns></returns>
        public bool UnRegisterHotkey()
        {
            try
            {
                lock (hotkeyInfoDictionaryLocker)
                {
                    // ToList makes a new list, so the Clear below does not empty the list kept for
                    // resends; with an empty table a request with a count of 0 is still sent and
                    // its timer started.
                    SendHotkeySettingRequest(ActionType.CLIENT_UNREGISTER_REQUEST, hotkeyInfoDictionary.Values.ToList<HotkeyRequestInfo>());
                    hotkeyInfoDictionary.Clear();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("UnRegisterHotkey error: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 请求**设置 消息
        /// </summary>
        /// <returns></returns>
        private bool SendHotkeySettingRequest(ActionType action, List<HotkeyRequestInfo> list)
        {
            try
            {
                // The message carries the list's count next to the list itself, plus clientId,
                // platform, process id and a timestamp from IPCUtils.GetTimeStampMs; a null list
                // throws here, so nothing is sent and no timer starts.
                HotkeySettingRequsetMessage messageObject = new HotkeySettingRequsetMessage(action, clientId, platformId, processId, list.Count, list, IPCUtils.GetTimeStampMs());
                string messageData = JsonConvert.SerializeObject(messageObject);
                // SendMessage catches its own write failures, so the timer below starts even when
                // nothing was written, and the resend path tries again.
                SendMessage(messageData);

                //send await timer
                switch (action)
                {
                    case ActionType.CLIENT_REGISTER_REQUEST:
                        // Only these three actions get a response timer; any other action passed
                        // in is sent once.
                        registerResponseTimer.Start();
                        break;
                    case ActionType.CLIENT_REG_UPDATE_REQUEST:
                        regUpdateResponseTimer.Start();
                        break;
                    case ActionType.CLIENT_UNREGISTER_REQUEST:
                        // A later unregister request replaces this list, and with it the entries
                        // that pending resends carry.
                        unregisterRequestList = list;
                        unregisterResponseTimer.Start();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("SendRegisterRequest error: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 客户端消息中转
        /// </summary>
        /// <param name="functionId"></param>
        /// <returns></returns>
        private bool SendOnPressedResponse(int functionId)
        {
            try
            {
                // The reply echoes the FunctionId of the notification and is sent once, with no
                // response timer.
                OnHotkeyPressedMessage messageObject = new OnHotkeyPressedMessage(ActionType.CLIENT_ON_HOTKEY_PRESSED_RESPONSE, clientId, functionId, "OnPressedExcuted", IPCUtils.GetTimeStampMs());
                string messageData = JsonConvert.SerializeObject(messageObject);
                SendMessage(messageData);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("SendOnPressedResponse error: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 发送心跳消息
        /// </summary>
        private bool SendHeartbeatRequest()
        {
            try
            {
                HeartbeatMessage messageObject = new HeartbeatMessage(ActionType.CLIENT_HEARTBEAT_REQUEST, clientId, IPCUtils.GetTimeStampMs());
                string messageData = JsonConvert.SerializeObject(messageObject);
                SendMessage(messageData);
                // Every heartbeat, first send or resend, starts the one-shot response timer that
                // heartbeatResponseTimer_Elapsed resends from.
                heartbeatResponseTimer.Start();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("SendHeartbeatRequest error: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="content"></param>
        private void SendMessage(String content)
        {
            // Callers still start their response timer after this early return, so a request made
            // before Connect comes back here on each of its six resends.
            if (userClient == null)
            {
                ShowMessageTip("提示", "未连接，请先尝试连接操作。");
                return;
            }
            try
            {
                // Encoding.ASCII turns each character above 0x7F into '?', so message text must be
                // ASCII to arrive intact; ReceiveTcpMessage decodes with ASCII as well.
                byte[] bytes = Encoding.ASCII.GetBytes(content);
                PacketHead head = new PacketHead(0, bytes.Length);
                PacketMessage packet = new PacketMessage(head, bytes);
                // The head is built from the body's byte length, and the whole frame goes out from
                // RawData in one Write followed by Flush.
                userClient.ns.Write(packet.RawData, 0, packet.Length);
                userClient.ns.Flush();
                if (SetText != null)
                {
                    SetText(string.Format("向服务器发送：{1}", userClient.tcpClient.Client.RemoteEndPoint, content));
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("向服务端发送信息失败:" + e.Message);
            }
        }

        /// <summary>
        /// Writes the bytes exactly as given, with no packet head, so the caller must supply any
        /// framing the server expects.
        /// </summary>
        public bool TestSendMessage(byte[] buffer)
        {
            if (userClient == null)
            {
                ShowMessageTip("提示", "未连接，请先尝试连接操作。");
                return false;
            }
            try
            {
                userClient.ns.Write(buffer, 0, buffer.Length);
                userClient.ns.Flush();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("向服务端发送信息失败:" + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// udp接收数据
        /// </summary>
        /// <param name="asyncResult"></param>
        private void ReceiveUdpMessage(IAsyncResult asyncResult)
        {
            try
            {
                IPEndPoint ip = asyncResult.AsyncState as IPEndPoint;
                byte[] buffer = userClient.udpClient.EndReceive(asyncResult, ref ip);
                if (buffer.Length == 0)
                {
                    System.Console.WriteLine("没有收到数据哦。");
                }
                string receiveString = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                if (!string.IsNullOrEmpty(receiveString))
                {
                    if (SetText != null)
                    {
                        SetText("收到广播：" + receiveString);
                    }
                }
                if (userClient.udpClient != null)
                {
                    //keep listener
                    userClient.udpClient.BeginReceive(new AsyncCallback(ReceiveUdpMessage), ip);
                }
            }
            catch (Exception e)
            {
                if (!isDisconnectManually)
                {
                    if (SetText != null)
                    {
                        SetText("接收Udp数据失败:" + e.Message);
                    }
                }
                else
                {
                    if (SetText != null)
                    {
                        SetText("已与服务器断开连接");
                    }
                }
            }
        }

        /// <summary>
        /// tcp接收数据
        /// </summary>
        /// <param name="asyncResult"></param>
        private void ReceiveTcpMessage(IAsyncResult asyncResult)
        {
            try
            {
                // EndRead gives this chunk's byte count; if DisConnect has already set userClient
                // to null, this line throws and the catch sees the manual flag set.
                int byteRead = userClient.ns.EndRead(asyncResult);
                // Zero bytes means the server closed the connection; DisConnect then closes the
                // wrapper and stops the heartbeat, and no new read is started.
                if (byteRead == 0)
                {
                    if (SetText != null)
                    {
                        SetText("已与服务器断开连接");
                    }
                    if (OnDisconned != null)
                    {
                        OnDisconned();
                    }
                    System.Console.WriteLine("已与服务器断开连接");
                    DisConnect();
                    return;
                }

                // The loop takes messages until TryParseMessage returns null, so one read can
                // deliver several messages or none.
                userClient.parser.PushData(userClient.buffer, byteRead);
                PacketMessage pm;
                while ((pm = userClient.parser.TryParseMessage()) != null)
                {
                    string messageStr = Encoding.ASCII.GetString(pm.MsgContent);
                    System.Console.WriteLine(messageStr);
                    if (SetText != null)
                    {
                        SetText("收到消息：" + messageStr);
                    }

                    // ParseMessage runs on this callback's thread and the next BeginRead comes
                    // only after the loop, so a slow OnHotkeyPressed handler holds up all further
                    // reads.
                    ParseMessage(messageStr);
                }

                if (userClient.tcpClient != null && userClient.tcpClient.Connected)
                {
                    // Re-arming only while connected keeps one read outstanding; once it stops,
                    // only a new Connect starts reading again.
                    userClient.ns.BeginRead(userClient.buffer, 0, BUFFER_SIZE, new AsyncCallback(ReceiveTcpMessage), userClient);
                }
            }
            catch (Exception e)
            {
                // A failure while not manually disconnected closes everything through DisConnect;
                // with the flag set the connection was closed on purpose, so only a message is
                // shown. OnDisconned is raised in both cases.
                if (!isDisconnectManually)
                {
                    if (SetText != null)
                    {
                        SetText("接收Tcp数据失败");
                    }
                    System.Console.WriteLine("接收Tcp数据失败:" + e.Message);
                    DisConnect();
                }
                else
                {
                    if (SetText != null)
                    {
                        SetText("已与服务器断开连接");
                    }
                    System.Console.WriteLine("已与服务器断开连接");
                }
                if (OnDisconned != null)
                {
                    OnDisconned();
                }
            }
        }

        /// <summary>
        /// 消息解析
        /// </summary>
        /// <param name="messageString"></param>
        /// <returns></returns>
        private bool ParseMessage(string messageString)
        {
            try
            {
                JObject messageObject = JsonConvert.DeserializeObject<JObject>(messageString);
                // Both keys must be present; a message missing either is logged and dropped, and
                // text that is not a JSON object throws into the catch.
                if (messageObject["MessageType"] == null || messageObject["Action"] == null)
                {
                    System.Console.WriteLine("ParseMessage failed:" + messageString);
                    return false;
                }

                string action = messageObject["Action"].ToString();
                int actionInt = -1;
                // int.TryParse leaves 0 when Action is not an integer, so such a message is cast
                // to (ActionType)0 and handled as whatever case matches that value, else ignored.
                // Example: "Action":3 gives actionInt 3 and dispatches (ActionType)3.
                int.TryParse(action, out actionInt);
                ActionType actionType = (ActionType)actionInt;
                ParseMessageAction(messageObject, actionType);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ParseMessage error: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 消息分类方法
        /// </summary>
        /// <param name="messageObject"></param>
        /// <param name="action"></param>
        private bool ParseMessageAction(JObject messageObject, ActionType action)
        {
            // Each response case stops its timer and zeroes the counter before processing, so a
            // response that then fails to deserialize still ends the resends; the method returns
            // true in every case.
            switch (action)
            {
                case ActionType.SERVER_REGISTER_RESPONSE:
                    registerResponseTimer.Stop();
                    registerResponseTimerCount = 0;
                    ProcessRegisterResponse(messageObject);
                    break;
                case ActionType.SERVER_REG_UPDATE_RESPONSE:
                    regUpdateResponseTimer.Stop();
                    regUpdateResponseTimerCount = 0;
                    ProcessRegUpdateResponse(messageObject);
                    break;
                case ActionType.SERVER_UNREGISTER_RESPONSE:
                    unregisterResponseTimer.Stop();
                    unregisterResponseTimerCount = 0;
                    ProcessUnRegisterResponse(messageObject);
                    break;
                // Notifications leave every timer alone; ProcessPressedNotify answers them.
                case ActionType.SERVER_ON_HOTKEY_PRESSED_NOTIFY:
                    //send response message
                    ProcessPressedNotify(messageObject);
                    break;
                case ActionType.SERVER_HEARTBEAT_RESPONSE:
                    heartbeatResponseTimer.Stop();
                    heartbeatResponseTimerCount = 0;
                    ProcessHeartbeatResponse(messageObject);
                    break;
                default:
                    break;
            }
            return true;
        }

        /// <summary>
        /// 注册返回处理
        /// </summary>
        /// <param name="messageObject"></param>
        /// <returns></returns>
        private bool ProcessRegisterResponse(JObject messageObject)
        {
            try
            {
                HotkeySettingResponseMessage messageData = messageObject.ToObject<HotkeySettingResponseMessage>();
                // clientId is stored before the list is read, so it is kept even when a null
                // HotkeyInfoList makes the loop throw; from then on every outgoing message carries
                // it.
                clientId = messageData.ClientId;
                // Tokens are copied only onto entries still in the table; ids it no longer holds
                // are ignored.
                foreach (HotkeyResponseInfo hotkeyInfo in messageData.HotkeyInfoList)
                {
                    if (hotkeyInfoDictionary.ContainsKey(hotkeyInfo.FunctionId))
                    {
                        lock (hotkeyInfoDictionaryLocker)
                        {
                            hotkeyInfoDictionary[hotkeyInfo.FunctionId].Token = hotkeyInfo.Token;
                        }
                    }
                }
                System.Console.WriteLine(string.Format("收到注册返回消息:ClientId = {0}, ListCount = {1}", messageData.ClientId, messageData.HotkeyInfoList.Count));
                // Reached only when the whole response was processed without an exception.
                isRegisterSuccess = true;
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ProcessRegisterResponse error:" + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 更新返回处理
        /// </summary>
        /// <param name="messageObject"></param>
        /// <returns></returns>
        private bool ProcessRegUpdateResponse(JObject messageObject)
        {
            try
            {
                HotkeySettingResponseMessage messageData = messageObject.ToObject<HotkeySettingResponseMessage>();
                // Unlike the register response, the ClientId here is only logged, not stored.
                foreach (HotkeyResponseInfo hotkeyInfo in messageData.HotkeyInfoList)
                {
                    if (hotkeyInfoDictionary.ContainsKey(hotkeyInfo.FunctionId))
                    {
                        lock (hotkeyInfoDictionaryLocker)
                        {
                            hotkeyInfoDictionary[hotkeyInfo.FunctionId].Token = hotkeyInfo.Token;
                        }
                    }
                }
                System.Console.WriteLine(string.Format("收到注册更新返回消息:ClientId = {0}, ListCount = {1}", messageData.ClientId, messageData.HotkeyInfoList.Count));
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ProcessRegUpdateResponse error:" + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 取消注册返回处理
        /// </summary>
        /// <param name="messageObject"></param>
        /// <returns></returns>
        private bool ProcessUnRegisterResponse(JObject messageObject)
        {
            try
            {
                HotkeySettingResponseMessage messageData = messageObject.ToObject<HotkeySettingResponseMessage>();
                foreach (HotkeyResponseInfo hotkeyInfo in messageData.HotkeyInfoList)
                {
                    // Entries UnRegisterHotkey already removed are skipped; an id re-added after
                    // the request went out is removed again here.
                    if (hotkeyInfoDictionary.ContainsKey(hotkeyInfo.FunctionId))
                    {
                        lock (hotkeyInfoDictionaryLocker)
                        {
                            hotkeyInfoDictionary.Remove(hotkeyInfo.FunctionId);
                        }
                    }
                }
                System.Console.WriteLine(string.Format("收到注册取消返回消息:ClientId = {0}, ListCount = {1}", messageData.ClientId, messageData.HotkeyInfoList.Count));
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ProcessUnRegisterResponse error:" + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 快捷键触发处理
        /// </summary>
        /// <param name="messageObject"></param>
        /// <returns></returns>
        private bool ProcessPressedNotify(JObject messageObject)
        {
            try
            {
                OnHotkeyPressedMessage messageData = messageObject.ToObject<OnHotkeyPressedMessage>();
                // The local callback runs before the reply is sent, so the reply waits for the
                // handler; an exception from the handler skips the reply and is logged.
                if (OnHotkeyPressed != null)
                {
                    OnHotkeyPressed(messageData.FunctionId);
                }
                //发送response消息
                SendOnPressedResponse(messageData.FunctionId);

                System.Console.WriteLine(string.Format("收到快捷键触发消息:ClientId = {0}, FunctionId = {1}", messageData.ClientId, messageData.FunctionId));
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ProcessPressedNotify error:" + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 心跳
        /// </summary>
        /// <param name="messageObject"></param>
        /// <returns></returns>
        private bool ProcessHeartbeatResponse(JObject messageObject)
        {
            try
            {
                // The content is only logged; what counts is the timer stop already done in
                // ParseMessageAction.
                HeartbeatMessage messageData = messageObject.ToObject<HeartbeatMessage>();
                System.Console.WriteLine(string.Format("收到心跳返回消息:ClientId = {0}, TimeStamp = {1}", messageData.ClientId, messageData.TimeStamp));
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ProcessHeartbeatResponse error:" + e.Message);
                return false;
            }
            return true;
        }
    }
}
