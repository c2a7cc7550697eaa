using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace NordazaLib
{
    /// <summary>
    /// Hilfsfunktionen für Logging, Hashing und Netzwerk
    /// </summary>
    public static class Lib
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Lib));

        /// <summary>
        /// Legt das Logverzeichnis an und richtet log4net ein: Konsole und eine Logdatei,
        /// die täglich mit dem Suffix ".yyyyMMdd" gewechselt wird.
        /// </summary>
        public static void InitAll()
        {
            Directory.CreateDirectory(NxPath.LOG_PATH);
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            ConsoleAppender console = new ConsoleAppender { Layout = layout };
            console.ActivateOptions();
            RollingFileAppender file = new RollingFileAppender
            {
                File = NxPath.LOG_FILENAME,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = ".yyyyMMdd",
                StaticLogFileName = true,
                Layout = layout
            };
            file.ActivateOptions();
            BasicConfigurator.Configure(console, file);
            ((Hierarchy)LogManager.GetRepository()).Root.Level = Level.Debug;
        }

        /// <summary>
        /// MD5 der UTF-8-Bytes als 32 Hexziffern in Kleinbuchstaben
        /// </summary>
        public static string MD5Hash(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Prüft auf vier durch Punkte getrennte Dezimalzahlen von 0 bis 255
        /// </summary>
        public static bool IsValidIPv4(string text)
        {
            if (text == null)
            {
                return false;
            }
            string[] parts = text.Split('.');
            return parts.Length == 4 && parts.All(part =>
                part.Length > 0 && part.Length <= 3 && part.All(c => c >= '0' && c <= '9') && int.Parse(part) <= 255);
        }

        /// <summary>
        /// Verbindet sich per TCP mit host:port, schreibt die Zeile mit Zeilenumbruch und schließt.
        /// Fehler werden geloggt, nicht geworfen.
        /// </summary>
        public static void SockPrintLine(string host, int port, string line, int timeoutMs)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(host, port).Wait(timeoutMs))
                    {
                        throw new TimeoutException("Timeout nach " + timeoutMs + " ms");
                    }
                    byte[] data = Encoding.UTF8.GetBytes(line + "\n");
                    client.GetStream().Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("# Senden an {0}:{1} fehlgeschlagen: {2}", host, port, ex.GetBaseException().Message);
            }
        }
    }
}
