/*
 * Loads the program's appSettings once, on the first GetInstance call, and hands every caller that
 * same object afterwards. The comma-separated "servers" value becomes a trimmed array with empty
 * entries dropped. The two flags come from bool.TryParse, so a missing key or one that is not a
 * boolean literal leaves them false. IsValid only requires at least one server.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;

namespace NordazaLib
{
    /// <summary>
    /// Einstellungen aus den appSettings der Programmkonfiguration
    /// </summary>
    public class Config
    {
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Created lazily by GetInstance and never replaced, so later changes to the config file
        /// are not seen.
        /// </summary>
        private static Config instance;

        /// <summary>
        /// Login-Server (Namen oder Adressen)
        /// </summary>
        private readonly string[] servers;
        public bool refreshSession;
        public bool excludeAdmin;

        private Config()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            // Example: " a, ,b " gives ["a", "b"]; a missing key becomes "", which gives an empty
            // array and makes IsValid false.
            servers = (settings["servers"] ?? "").Split(',')
                .Select(server => server.Trim())
                .Where(server => server.Length > 0)
                .ToArray();
            bool.TryParse(settings["refreshSession"], out refreshSession);
            bool.TryParse(settings["excludeAdmin"], out excludeAdmin);
        }

        /// <summary>
        /// Liefert die einmal geladene Konfiguration
        /// </summary>
        public static Config GetInstance()
        {
            // The check and the construction share one lock, so two threads cannot both build an
            // instance.
            lock (syncRoot)
            {
                if (instance == null)
                {
                    instance = new Config();
                }
                return instance;
            }
        }

        /// <summary>
        /// Gültig, sobald mindestens ein Server eingetragen ist
        /// </summary>
        public bool IsValid()
        {
            return servers.Length > 0;
        }

        public string[] GetServerArr()
        {
            // Returns the internal array itself, so a caller writing into it changes what later
            // calls see.
            return servers;
        }

        public override string ToString()
        {
            return string.Format("# Konfiguration: servers={0}; refreshSession={1}; excludeAdmin={2}",
                string.Join(", ", servers), refreshSession, excludeAdmin);
        }
    }
}
