/*
 * Holds the data shapes for a client-side IPC link: a per-connection User record that owns a TCP
 * client, its stream, a packet parser and a read buffer, plus plain message classes for keyboard,
 * mouse, settings, port, hotkey and heartbeat traffic. Each message class sets a MessageType
 * string equal to its own class name, a field a receiver can read to tell the kinds apart, and
 * each carries a TimeStamp supplied by the caller. The message classes only store their
 * constructor arguments; apart from the User connection fields and key-name conversion, no logic
 * lives here.
 */
using ClientIPC.PacketWrapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Sockets;

namespace ClientIPC
{
    public class User
    {
        public int userId;
        public TcpClient tcpClient;
        public UdpClient udpClient;
        public NetworkStream ns;
        public PacketParser parser;
        /// <summary>
        /// Sized once from the bufferSize argument; it is never resized here, so each read into it
        /// can take at most bufferSize bytes.
        /// </summary>
        public byte[] buffer;//读取到的字节流存放区
        /// <summary>
        /// When tcpClient is null nothing is assigned, so userId stays 0 and ns, parser and buffer
        /// stay null; Close still works on such an object because every step checks for null.
        /// </summary>
        public User(int uid, TcpClient tcpClient, int bufferSize)
        {
            if (tcpClient != null)
            {
                userId = uid;
                this.tcpClient = tcpClient;
                // GetStream is called on the client passed in, so the stream belongs to this
                // object and is released by Close.
                this.ns = this.tcpClient.GetStream();
                this.parser = new PacketParser();
                this.buffer = new byte[bufferSize];
            }
        }

        /// <summary>
        /// Releases the client, then the stream, then the parser, nulling each field so a second
        /// call does nothing. All three steps share one try block, so if an earlier step throws,
        /// the later ones are skipped and the exception is only printed, never rethrown.
        /// </summary>
        public void Close()
        {
            try
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                }

                if (ns != null)
                {
                    ns.Close();
                    ns.Dispose();
                    ns = null;
                }

                if (parser != null)
                {
                    parser.Clear();
                    parser = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("关闭网络流异常:" + ex.Message);
            }
        }
    }

    /// <summary>
    /// 传递的按键信息
    /// </summary>
    public class PressedKeyInfo
    {
        public int KeyCode;
        public string KeyText;
        public long PressedTimeMs;
        public long DurationMs;

        public PressedKeyInfo(int keyCode, string keyText, long pressedTimeMs, long DurationMs)
        {
            this.KeyCode = keyCode;
            this.KeyText = keyText;
            this.PressedTimeMs = pressedTimeMs;
            this.DurationMs = DurationMs;
        }

        /// <summary>
        /// 转换按键名(部分)
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetTextParts()
        {
            switch (this.KeyCode)
            {
                case 8:
                    this.KeyText = "Back";
                    break;
                case 13:
                    this.KeyText = "Enter";
                    break;
                case 32:
                    this.KeyText = "Space";
                    break;
                case 160:
                case 161:
                    this.KeyText = "Shift";
                    break;
                case 40:
                    this.KeyText = "↓";
                    break;
                case 37:
                    this.KeyText = "←";
                    break;
                case 38:
                    this.KeyText = "↑";
                    break;
                case 39:
                    this.KeyText = "→";
                    break;
            }
            yield return this.KeyText;
        }
    }

    /// <summary>
    /// 键盘状态消息
    /// </summary>
    public class KeyboardStateMessage
    {
        public string MessageType = "KeyboardStateMessage";

        //键盘状态信息
        public List<PressedKeyInfo> PressedKeysList = new List<PressedKeyInfo>();
        public bool IsShiftDown;
        public bool IsCapsLockActive;
        /// <summary>
        /// Defaults to false through the optional constructor parameter, so callers set it only
        /// when they need it.
        /// </summary>
        public bool IsRemoveMessage;
        public long TimeStamp;

        public KeyboardStateMessage(List<PressedKeyInfo> pressedKeysList, bool isShiftDown, bool isCapsLockActive, long timeStamp, bool isRemoveMessage = false)
        {
            this.PressedKeysList = pressedKeysList;
            this.IsShiftDown = isShiftDown;
            this.IsCapsLockActive = isCapsLockActive;
            this.TimeStamp = timeStamp;
            this.IsRemoveMessage = isRemoveMessage;
        }
    }

    /// <summary>
    /// 鼠标状态-点击键消息
    /// </summary>
    public class MouseStatePressKeyMessage
    {
        public string MessageType = "MouseStatePressKeyMessage";

        //鼠标状态信息
        public List<PressedKeyInfo> PressedKeysList = new List<PressedKeyInfo>();
        public long TimeStamp;

        public MouseStatePressKeyMessage(List<PressedKeyInfo> pressedKeysList, long timeStamp)
        {
            this.PressedKeysList = pressedKeysList;
            this.TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// 鼠标状态-滚动消息
    /// </summary>
    public class MouseStateScrollMessage
    {
        public string MessageType = "MouseStateScrollMessage";

        //鼠标滚动状态信息
        public int[] ScrollCounts = new int[4];
        public long TimeStamp;

        public MouseStateScrollMessage(int[] scrollCounts, long timeStamp)
        {
            this.ScrollCounts = scrollCounts;
            this.TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// 鼠标状态-移动消息
    /// </summary>
    public class MouseStateMoveMessage
    {
        public string MessageType = "MouseStateMoveMessage";

        //鼠标移动信息
        public Point MouseLocation = new Point();
        public SizeF MouseSpeed = new System.Drawing.SizeF();
        public long TimeStamp;
        /// <summary>
        /// Point and SizeF are structs, so the location and speed are copied in; later changes to
        /// the caller's variables do not affect the message.
        /// </summary>
        public MouseStateMoveMessage(Point mouseLocation, SizeF mouseSpeed, long timeStamp)
        {
            this.MouseLocation = mouseLocation;
            this.MouseSpeed = mouseSpeed;
            this.TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// 设置消息
    /// </summary>
    public class SettingMessage
    {
        public string MessageType = "SettingMessage";
        public long TimeStamp;
        public SettingMessage(long timeStamp)
        {
            this.TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// Socket端口消息
    /// </summary>
    public class SocketPortMessage
    {
        public string MessageType = "SocketPortMessage";
        /// <summary>
        /// The -1 default is always overwritten by the constructor, which is the only constructor.
        /// </summary>
        public int port = -1;
        public long TimeStamp;
        public SocketPortMessage(int port, long timeStamp)
        {
            this.port = port;
            this.TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// 热键信息-JM->UI
    /// </summary>
    public class HotkeyInfo
    {
        public string Token = "";
        public int ClientId = -1;//热键绑定的连接号
        public int FunctionId = -1;//热键绑定的功能号
        public List<int> KeyList = null;//热键绑定的按键列表
        /// <summary>
        /// Not set by the constructor, so it stays 0 until other code assigns it.
        /// </summary>
        public int LastPressedTime;
        public int ColdTime;
        public long TimeStamp;

        /// <summary>
        /// LastPressedTime is the only field this constructor leaves at its default.
        /// </summary>
        public HotkeyInfo(string token, int clientId, int functionId, List<int> keyList, int coldTime, long timeStamp)
        {
            Token = token;
            ClientId = clientId;
            FunctionId = functionId;
            KeyList = keyList;
            ColdTime = coldTime;
            TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// 热键设置请求消息
    /// </summary>
    public class HotkeyRequestInfo
    {
        public string Token = "";
        public int FunctionId = -1;
        public List<int> KeyList = null;
        public int ColdTime;
        public long TimeStamp;

        public HotkeyRequestInfo(string token, int functionId, List<int> keyList, int coldTime, long timeStamp)
        {
            Token = token;
            FunctionId = functionId;
            KeyList = keyList;
            ColdTime = coldTime;
            TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// 请求响应信息结构体
    /// </summary>
    public class HotkeyResponseInfo
    {
        public string Token = "";
        public int FunctionId = -1;
        public int ColdTime;
        public string Result = "";
        public long TimeStamp;

        /// <summary>
        /// The parameter order is functionId then token, the reverse of HotkeyRequestInfo's token
        /// then functionId, so positional calls must follow this order.
        /// </summary>
        public HotkeyResponseInfo(int functionId, string token, int coldTime, string result, long timeStamp)
        {
            FunctionId = functionId;
            Token = token;
            ColdTime = coldTime;
            Result = result;
            TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// 热键设置请求消息-UI->JM
    /// </summary>
    public class HotkeySettingRequsetMessage
    {
        public string MessageType = "HotkeySettingRequsetMessage";
        public ActionType Action;
        public int ClientId = -1;
        public Platform PlatformId;
        public int ProcessId = -1;
        /// <summary>
        /// Stored exactly as given; nothing here ties it to HotKeyInfoList.Count, so a caller that
        /// relies on it must keep the two in step.
        /// </summary>
        public int ListCount = -1;
        /// <summary>
        /// The caller's list is stored as is, so it may be null and shares any later edits made
        /// through the caller's reference.
        /// </summary>
        public List<HotkeyRequestInfo> HotKeyInfoList = null;
        public long TimeStamp;

        public HotkeySettingRequsetMessage(ActionType action, int clientId, Platform platformId, int processId, int listCount, List<HotkeyRequestInfo> list, long timeStamp)
        {
            Action = action;
            ClientId = clientId;
            PlatformId = platformId;
            ProcessId = processId;
            ListCount = listCount;
            HotKeyInfoList = list;
            TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// 热键设置请求响应消息-JM->UI
    /// </summary>
    public class HotkeySettingResponseMessage
    {
        public string MessageType = "HotkeySettingResponseMessage";
        public ActionType Action;
        public int ClientId = -1;
        /// <summary>
        /// Holds one response entry per hotkey; the list is the caller's own and may be null.
        /// </summary>
        public List<HotkeyResponseInfo> HotkeyInfoList = null;
        public long TimeStamp;

        public HotkeySettingResponseMessage(ActionType action, int clientId, List<HotkeyResponseInfo> list, long timeStamp)
        {
            Action = action;
            ClientId = clientId;
            HotkeyInfoList = list;
            TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// 单个热键触发消息-JM->UI
    /// </summary>
    public class OnHotkeyPressedMessage
    {
        public string MessageType = "OnHotkeyPressedMessage";
        public ActionType Action;
        public int ClientId = -1;
        public int FunctionId = -1;
        /// <summary>
        /// Defaults to an empty string but is replaced by the constructor argument, which may be
        /// null.
        /// </summary>
        public string Content = "";
        public long TimeStamp;

        public OnHotkeyPressedMessage(ActionType action, int clientId, int functionId, string content, long timeStamp)
        {
            Action = action;
            ClientId = clientId;
            FunctionId = functionId;
            Content = content;
            TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// 心跳同步信息
    /// </summary>
    public class HeartbeatMessage
    {
        public string MessageType = "HeartbeatMessage";
        public ActionType Action;
        public int ClientId = -1;
        public long TimeStamp;

        /// <summary>
        /// Carries only the action, client number and time; the ClientId default of -1 is always
        /// replaced by the constructor argument.
        /// </summary>
        public HeartbeatMessage(ActionType action, int clientId, long timeStamp)
        {
            Action = action;
            ClientId = clientId;
            TimeStamp = timeStamp;
        }
    }
}
