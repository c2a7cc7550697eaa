using System.IO;

namespace NordazaLib
{
    /// <summary>
    /// Pfade relativ zum Arbeitsverzeichnis
    /// </summary>
    public static class NxPath
    {
        public static readonly string LOG_PATH = "log";
        /// <summary>
        /// Aktuelle Logdatei; ältere tragen das Suffix ".yyyyMMdd"
        /// </summary>
        public static readonly string LOG_FILENAME = Path.Combine(LOG_PATH, "LoginMonitor.log");
        /// <summary>
        /// Existiert diese Datei, beendet sich das Programm
        /// </summary>
        public static readonly string STOP_FILE = "LoginMonitor.stop";
    }
}
