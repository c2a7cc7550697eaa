namespace NordazaLib
{
    /// <summary>
    /// Programmweite Konstanten
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// Port des Lebenszeichen-Listeners auf localhost
        /// </summary>
        public const int MY_PORT = 8552;
        /// <summary>
        /// Port der Login-Server
        /// </summary>
        public const int LOGIN_PORT = 8551;
        public const string NAME_VERSION = "# LoginMonitor 1.0";
        public const string NX_COMPANY = "Nordaza";
        public const string NX_HOMEPAGE = "https://www.example.com";
        public const string NX_EMAIL = "info@example.com";
    }
}
