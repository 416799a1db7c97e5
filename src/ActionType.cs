namespace ClientIPC
{
    /// <summary>
    /// The action of a message, written as an integer. Value 0 is a client action, so a message
    /// whose Action is not an integer falls to the default branch of ParseMessageAction.
    /// </summary>
    public enum ActionType
    {
        CLIENT_REGISTER_REQUEST,
        SERVER_REGISTER_RESPONSE,
        CLIENT_REG_UPDATE_REQUEST,
        SERVER_REG_UPDATE_RESPONSE,
        CLIENT_UNREGISTER_REQUEST,
        SERVER_UNREGISTER_RESPONSE,
        SERVER_ON_HOTKEY_PRESSED_NOTIFY,
        CLIENT_ON_HOTKEY_PRESSED_RESPONSE,
        CLIENT_HEARTBEAT_REQUEST,
        SERVER_HEARTBEAT_RESPONSE
    }

    /// <summary>
    /// The platform a client runs on.
    /// </summary>
    public enum Platform
    {
        Windows
    }
}
