namespace zenvatra
{
    /// <summary>
    /// Set by App when the client was started by the autostart task; the MainWindow constructor
    /// then also runs start_hide (saved sign-in and autoconnect).
    /// </summary>
    public static class IsThisStartup
    {
        public static bool isthisstartup_bool = false;
    }
}
