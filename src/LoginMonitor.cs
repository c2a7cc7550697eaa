using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NordazaLib;

class LoginMonitor
{
    /// <summary>
    /// Konfigurationsinstanz
    /// </summary>
    private Config config;
    /// <summary>
    /// Log4Net ILog-Instanz
    /// </summary>
    private log4net.ILog log;
    /// <summary>
    /// Sichere Hashtabelle zum Zwischenspeichern der Anmeldungen
    /// </summary>
    private Dictionary<string, bool> loginStamps = new Dictionary<string, bool>();
    private Dictionary<string, string> clients = new Dictionary<string, string>();
    private readonly object syncRoot = new object();
    /// <summary>
    /// Windows-Systemverzeichnis
    /// </summary>
    private string systemDirectory = "";

    public LoginMonitor()
    {
        Lib.InitAll();
        config = Config.GetInstance();
        log = log4net.LogManager.GetLogger(typeof(LoginMonitor));
        // A trailing backslash is appended so file names can be concatenated directly.
        systemDirectory = Environment.SystemDirectory + @"\";
    }

    /// <summary>
    /// Startet den Listener / Behandelt eingehende Anfragen
    /// </summary>
    private void RunListener()
    {
        try
        {
            // Startet den Listener auf localhost:{MY_PORT}
            TcpListener listener = new TcpListener(IPAddress.Loopback, Global.MY_PORT);
            listener.Start();
            while (true)
            {
                // Akzeptiert eingehende Verbindungen und schließt sie sofort wieder
                listener.AcceptTcpClient().Close();
            }
        }
        catch (Exception)
        {
            log.Error("Malepstad-Listener: Bind auf TCP/8552 fehlgeschlagen - Programm startet sich selbst neu.");
            // If the port cannot be bound, for example because another instance holds it, the
            // whole process exits with -1.
            Environment.Exit(-1);
        }
    }

    /// <summary>
    /// Erzeugt einen Schlüssel aus der IP des Clients und dem
    /// Benutzer zur Identifizierung von Einträgen
    /// </summary>
    /// <param name="ip">IP-Adresse</param>
    /// <param name="user">Benutzername</param>
    /// <returns>Schlüssel mit Zeitfaktor</returns>
    private string CreateKey(string ip, string user)
    {
        // The key carries the current minute, so it only dedupes within that minute. Logons at
        // 09:14:10 and 09:14:55 share one key; one at 09:15:02 gets a new key and is sent again.
        return string.Format("{0}@{1}: {2}",
        ip, user, DateTime.Now.ToString("dd.MM.yyyy_HH:mm"));
    }

    /// <summary>
    /// Prüft, ob für Client und Benutzer in der aktuellen Minute
    /// bereits ein Eintrag existiert.
    /// </summary>
    /// <param name="ip">IP-Adresse des Clients</param>
    /// <param name="user">Benutzername</param>
    /// <returns>Eintrag existiert</returns>
    private bool IsKnown(string ip, string user)
    {
        lock (syncRoot)
        {
            return loginStamps.ContainsKey(this.CreateKey(ip, user));
        }
    }

    /// <summary>
    /// Speichert einen eingegangenen Verbindungsloginstamp in
    /// der Hashtabelle
    /// </summary>
    /// <param name="ip">IP-Adresse Client</param>
    /// <param name="user">Benutzername</param>
    private void Remember(string ip, string user)
    {
        lock (syncRoot)
        {
            this.loginStamps[this.CreateKey(ip, user)] = true;
            this.clients[ip] = user;
        }
    }

    /// <summary>
    /// Sendet die Verbindungsanmeldungsinformationen an alle
    /// bekannten Radius-Server
    /// </summary>
    /// <param name="ip">IP-Adresse des Clients</param>
    /// <param name="user">Benutzername</param>
    private void SendLogin(string ip, string user)
    {
        // The user is lowercased before hashing, so case variants of one name produce the same
        // hash.
        string userHash = Lib.MD5Hash(user.ToLower());

        // The same message goes to every configured server in turn.
        foreach (string server in this.config.GetServerArr())
        {
            // Erzeugt die Radius-Anmelde-Nachricht
            string message = string.Format("(nx) 0x01{0}{1}SHARED_SECRET_PLACEHOLDER", ip, userHash);
            // Infoausgabe zum Debuggen
            log.Debug("# Nachricht: " + message);
            // Schreibt Nachricht an den aktuellen Radius-Server
            Lib.SockPrintLine(server, Global.LOGIN_PORT, message, 2000);
        }
    }

    /// <summary>
    /// Prüft einen eingegangenen Log-Eintrag, ob dieser neu ist
    /// und versendet im positivem Fall die Anmeldungsnachrichten an
    /// alle bekannten Radius-Server
    /// </summary>
    /// <param name="ip">IP-Adresse Client</param>
    /// <param name="user">Benutzername</param>
    /// <returns>Eintrag war neu</returns>
    private bool HandleLogin(string ip, string user)
    {
        if (IsKnown(ip, user))
        {
            log.DebugFormat(@"Anmeldungseintrag für Benutzer {0} ist bereits vorhanden", user);
            return false;
        }
        // Sending comes before remembering. If SendLogin throws, nothing is stored and the same
        // logon is tried again on its next sighting.
        SendLogin(ip, user);
        Remember(ip, user);
        return true;
    }

    private string GetNewestFile(string directory, string pattern)
    {
        DirectoryInfo info = new DirectoryInfo(directory);
        try
        {
            return (from p in info.GetFiles(pattern)
                    orderby p.LastWriteTime descending
                    select p).First().ToString();
        }
        catch (Exception)
        {
            // Fehler beim Auslesen der Verzeichnisinformationen
        }
        return "";
    }

    private StringDictionary ParseMessage(string message)
    {
        StringDictionary result = new StringDictionary();
        foreach (string rawLine in message.Split('\n'))
        {
            string line = rawLine.Trim();
            // Lines without a colon followed by a space or tab are skipped, so headings and blank
            // lines never become keys.
            if (Regex.IsMatch(line, @":\s"))
            {
                string[] parts = line.Split(':');
                // StringDictionary stores keys in lower case, so lookups ignore case. Only the
                // text between the first and second colon is kept as the value, and a repeated
                // label overwrites the earlier one.
                result[parts[0].Trim()] = parts[1].Trim();
            }
        }
        return result;
    }

    private void WatchEventLog()
    {
        // Neuen Eventhandler anlegen
        try
        {
            // The watcher is not stored. The loop below only keeps this thread from ending.
            new EventLogWatcher(@"Security", this.OnEventLogEntry);
        }
        catch (Exception ex)
        {
            // Fehler beim Anlegen des Eventhandlers
            this.log.Error(@"!############# Watcher-Thread crashed: " + ex.Message);
            Environment.Exit(-1);
        }
        // Endlosschleife
        while (true)
        {
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Ruft die Ausgabe von ipconfig /all ab
    /// </summary>
    /// <returns>Ausgabe von ipconfig</returns>
    private string GetIpConfig()
    {
        // StringBuilder zum Zusammensetzen der Ausgaben
        StringBuilder output = new StringBuilder();
        // Startet die IPCONFIG Windows-Anwendung im Hintergrund
        using (Process process = new Process())
        {
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.Arguments = "/all";
            process.StartInfo.FileName = "ipconfig.exe";
            process.Start();
            // Liest die Ausgabe der Shell ein (Standardausgabe)
            for (string line; (line = process.StandardOutput.ReadLine()) != null; )
            {
                // Ausrichtung entfernen und einen Zeilenumbruch anhängen
                output.Append(line.Trim()).Append("\r\n");
            }
            // Warten, dass sich der Prozess beendet hat
            process.WaitForExit();
        }
        // Ausgabe zurückgeben
        return output.ToString().Trim();
    }

    private string ResolveHost(string host)
    {
        try
        {
            // DNS-Lookup durchführen
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            foreach (IPAddress ip in addresses)
            {
                // In String umwandeln
                string address = ip.ToString();
                // Prüfen, ob IP-Adresse im IPv4-Format vorliegt
                if (Lib.IsValidIPv4(address))
                {
                    // Only the first IPv4 address is used. If the lookup fails or finds none, the
                    // input comes back unchanged, so callers must check again.
                    return address;
                }
            }
        }
        catch (Exception)
        {
            // Computername konnte nicht aufgelöst werden
        }
        return host;
    }

    private void WatchClients()
    {
        while (true)
        {
            // Liest die Netzwerkinformationen zeilenweise ein
            string[] lines = GetIpConfig().Split('\n');
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Contains("(Physical Address)"))
                {
                    continue;
                }
                // Teilt die Zeile in Name und Wert
                string[] parts = Regex.Split(line, ": ");
                if (parts.Length < 2)
                {
                    continue;
                }
                string client = parts[0].Trim();
                // The user is lowercased here, so keys from this path differ from event-log keys
                // whenever the case differs.
                string user = parts[1].Trim().ToLower();
                if (!client.StartsWith("Physische Adresse") || user.EndsWith("$"))
                {
                    continue;
                }
                // Backslashes entfernen
                client = client.Replace('\\', ' ').Trim();
                if (string.IsNullOrEmpty(client))
                {
                    continue;
                }
                // Wenn DNS-Name verwendet wird...
                if (client.Contains(": "))
                {
                    log.InfoFormat("# Es wird Computername (DNS) verwendet: {0}", client);
                }
                // Wenn IP nicht gültig ist, einen DNS-Lookup durchführen
                if (!Lib.IsValidIPv4(client))
                {
                    client = ResolveHost(client);
                }
                // Weiterhin ungültig?
                if (!Lib.IsValidIPv4(client))
                {
                    log.InfoFormat("# Konnte Computernamen (C) nicht auflösen: {0} - Eintrag wird ignoriert.", client);
                    continue;
                }
                if (user.ToLower() == "administrator")
                {
                    // Informationsausgabe
                    log.InfoFormat(@"# IP-Adresse verwendet den lokalen Account ""Administrators"" - diese wird ignoriert.", client);
                    continue;
                }
                // Prüfen, ob der Client schon eingetragen ist
                if (IsKnown(client, user))
                {
                    log.DebugFormat(@"Client bereits eingetragen: {0}:{1}", client, user);
                    continue;
                }
                log.InfoFormat(@"Neuer Client eingetragen: {0}:{1}", client, user);
                // Eintragen und gegebenenfalls den Radius-Server benachrichtigen
                HandleLogin(client, user);
            }
            // ipconfig is polled every five seconds.
            Thread.Sleep(5000);
        }
    }

    /// <summary>
    /// Gibt eine Kopie der Hashtabelle zurück
    /// </summary>
    /// <returns>{IP}@{USER}: {DATE} Array</returns>
    private List<string> GetStamps()
    {
        // Returns the keys copied under the lock, so callers never enumerate loginStamps directly.
        List<string> result = new List<string>();
        // Sperrt den Hashtabellen-Zugriff
        lock (syncRoot)
        {
            foreach (string stamp in loginStamps.Keys)
            {
                result.Add(stamp);
            }
        }
        return result;
    }

    private Dictionary<string, string> GetClients()
    {
        // The copy is made under the lock, so callers can enumerate it while other threads change
        // clients.
        Dictionary<string, string> result = new Dictionary<string, string>();
        // Sperrt den Hashtabellen-Zugriff
        lock (syncRoot)
        {
            foreach (KeyValuePair<string, string> entry in clients)
            {
                result[entry.Key] = entry.Value;
            }
        }
        return result;
    }

    private void RefreshSessions()
    {
        while (true)
        {
            // The first refresh comes only after a full minute. Each pass resends every remembered
            // client whether or not its minute key is still present.
            Thread.Sleep(60000);
            // A snapshot is used, so the network sends run without holding the lock.
            foreach (var entry in this.GetClients())
            {
                var ip = entry.Key;
                var user = entry.Value;
                log.DebugFormat("# Aktualisiere Sessioninformationen für Client {0}: {1}", ip, user);
                SendLogin(ip, user);
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// Löscht Logdateien, die älter als 10 Tage sind
    /// </summary>
    private void DeleteOldLogs()
    {
        // The limit is ten days back from now, written as yyyyMMdd to match the file suffix.
        string limit = DateTime.Now.AddDays(-10).ToString("yyyyMMdd");
        string[] files = Directory.GetFiles(NxPath.LOG_PATH);
        foreach (string file in files)
        {
            // Names without a dot carry no date suffix and are never deleted.
            if (!file.Contains("."))
            {
                continue;
            }
            // Only the text left after removing "<LOG_FILENAME>." is compared. A yyyyMMdd suffix
            // sorts as text in date order, so a day older than the limit compares lower and is
            // deleted.
            if (file.Replace(NxPath.LOG_FILENAME + ".", "").CompareTo(limit) < 0)
            {
                this.log.InfoFormat("# Achtung, lösche Logdatei {0}", file);
                File.Delete(file);
            }
        }
    }

    private void Run()
    {
        // Konfiguration prüfen
        if (!this.config.IsValid())
        {
            this.log.Error("# Konfiguration ist ungültig - Programm wird beendet.");
            Environment.Exit(-1);
        }
        Console.WriteLine("#");
        Console.WriteLine(Global.NAME_VERSION);
        Console.WriteLine("# von " + Global.NX_COMPANY);
        Console.WriteLine("# Web: " + Global.NX_HOMEPAGE);
        Console.WriteLine("# Kontakt: " + Global.NX_EMAIL);
        Console.WriteLine("#");
        this.log.InfoFormat("# Version: {0}", Global.NAME_VERSION);
        // Prüfe ob die Stoppdatei vom Vorgänger noch existiert
        if (File.Exists(NxPath.STOP_FILE))
        {
            this.log.Info("# Stoppdatei gefunden (Programmende kam nicht vom Dienst) - lösche Datei");
            File.Delete(NxPath.STOP_FILE);
        }
        // Alte Logdateien löschen
        this.DeleteOldLogs();
        // Zeigt geladene Konfigurationen
        this.log.Info(this.config.ToString());
        // Startet den Listener
        new Thread(RunListener).Start();
        this.log.InfoFormat("# Malepstad-Listener gestartet (Port: {0})", Global.MY_PORT);
        // Startet den Watcher-Thread
        new Thread(WatchEventLog).Start();
        this.log.Info("# Watcher-Thread gestartet");
        // Startet den IP-Adressen-Check-Thread
        new Thread(WatchClients).Start();
        this.log.Info("# NxClient Watcher-Thread gestartet");
        // Sessionrefresh-Thread starten, wenn konfiguriert
        if (this.config.refreshSession)
        {
            new Thread(RefreshSessions).Start();
            this.log.Info("# Refresh-Thread gestartet.");
        }
        // Endlosschleife
        int counter = 0;
        string lastStamp = DateTime.Now.ToString("HH");
        while (true)
        {
            Thread.Sleep(1000);
            // Prüfen ob eine Stoppdatei existiert
            if (File.Exists(NxPath.STOP_FILE))
            {
                this.log.Info("# Stoppdatei gefunden - dieses Programm beendet sich.");
                File.Delete(NxPath.STOP_FILE);
                // The process exits with -1 here as well, so the exit code does not tell a
                // requested stop apart from a failure.
                Environment.Exit(-1);
            }
            // Einträge bei neuem Zeitabschnitt verwerfen
            string zeitstempel = DateTime.Now.ToString("HH");
            if (lastStamp != zeitstempel)
            {
                this.log.Info("# Neue Stunde: " + zeitstempel);
                // Clearing both maps drops the duplicate guard and the refresh list together,
                // so the next sighting of any client counts as new and is reported again.
                lock (syncRoot) { loginStamps.Clear(); clients.Clear(); }
                lastStamp = zeitstempel;
            }
            // Es sollten nicht mehr als 100000 Log-Anmeldungen geloggt werden
            if (this.loginStamps.Count > 100000)
            {
                this.log.Info("# Lösche alte Einträge, da die Anzahl ungewöhnlich hoch ist: " + loginStamps.Count);
                lock (syncRoot) { loginStamps.Clear(); clients.Clear(); }
            }
            // Alte Logdateien löschen
            if (counter > 60)
            {
                this.DeleteOldLogs();
                counter = 0;
            }
            counter++;
        }
    }

    /// <summary>
    /// Startet das Programm
    /// </summary>
    public void Start()
    {
        Run();
    }

    /// <summary>
    /// Einstiegsfunktion
    /// </summary>
    /// <param name="args">Kommandozeilenparameter</param>
    private static void Main(string[] args)
    {
        // Run never returns normally; the process ends only through Environment.Exit.
        new LoginMonitor().Start();
    }

    private void OnEventLogEntry(EventLogEntry entry)
    {
        // Ereignis-ID == 4624 abfragen (EreignisID für "successful logon")
        // 4624 is the Security log event ID for a successful logon; every other entry is ignored.
        if (entry.InstanceId != 4624)
        {
            return;
        }
        // Ereignisinformationen in dictionary-Datenstruktur konvertieren
        StringDictionary fields = this.ParseMessage(entry.Message);
        // StringDictionary returns null for a missing key, so a message without these German
        // field labels is skipped. Only messages whose labels match these names are handled.
        string user = fields["Kontoname"];
        string address = fields["Quellnetzwerkadresse"];

        // Computer-Accounts ignorieren
        if (user == null || user.EndsWith("$"))
        {
            return;
        }

        if (!Lib.IsValidIPv4(address))
        {
            return;
        }

        log.InfoFormat("# Event: SecurityID {0} hat IPv4-Adresse {1}", user, address);

        if (config.excludeAdmin)
        {
            // Lokalen Administrator-Account überspringen
            if (user == "Administrator")
            {
                log.Info("# Event: IP-Adresse verwendet den lokalen Account \"Administrators\" - diese wird ignoriert.");
                return;
            }
        }
        // IP und User an Hashtable übergeben
        log.InfoFormat("# EventLog Event von SecurityID {0} von Client-IP {1}", user, address);
        HandleLogin(address, user);
    }

    /// <summary>
    /// Klasse für den Eventhandler
    /// </summary>
    private class EventLogWatcher
    {
        /// <summary>
        /// Überwachtes Eventlog
        /// </summary>
        private readonly EventLog eventLog;
        /// <summary>
        /// Aktion für "Event eingetragen"
        /// </summary>
        private Action<EventLogEntry> callback;

        public Action<EventLogEntry> Callback
        {
            get { return callback; }
            set { callback = value; }
        }

        /// <summary>
        /// Erstellt einen neuen Eventhandler
        /// </summary>
        /// <param name="logName">Eventlog (bspw.: Security)</param>
        /// <param name="action">Action-Funktion für neue Events</param>
        public EventLogWatcher(string logName, Action<EventLogEntry> action = null)
        {
            if (logName == null)
            {
                throw new ArgumentNullException(@"logName");
            }
            // A null action leaves Callback unset. Any entry written before a callback is assigned
            // makes OnEntryWritten throw.
            if (action != null)
            {
                Callback = action;
            }
            // Erstellt Event-Log-Objekt und aktiviert das Event
            eventLog = new EventLog(logName) { EnableRaisingEvents = true };
            eventLog.EntryWritten += new EntryWrittenEventHandler(this.OnEntryWritten);
        }

        /// <summary>
        /// Wird bei neuen Events aufgerufen
        /// </summary>
        /// <param name="sender">Sender-Objekt</param>
        /// <param name="e">EventLog-Event-Argumente</param>
        private void OnEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            // Ausgabe an Subscriber
            if (Callback == null)
            {
                // Thrown on the EventLog's notification thread, not on the thread that created the
                // watcher.
                throw new InvalidOperationException("Null EventHandlerEventArgs");
            }
            Callback(e.Entry);
        }
    }
}
