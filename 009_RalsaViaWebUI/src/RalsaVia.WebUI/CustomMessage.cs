namespace RalsaVia.WebUI
{
    /// <summary>
    /// Custom message ids start at WM_User, clear of the system-defined range.
    /// </summary>
    public static class CustomMessage
    {
        const int WM_User = 0x0400; // Message = User + 1024

        ///<summary> Restart the Application </summary>
        public const int WM_CUSTOM_RESTART = WM_User + 100;
    }
}
