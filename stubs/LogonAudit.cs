// Stand-in for Windows' logon auditing: writes one event 4624 (successful logon) into the
// Security event log, as Windows does for each logon. Under Mono, set MONO_EVENTLOG_TYPE=local:FOLDER.
// Usage: mono LogonAudit.exe ACCOUNT_NAME SOURCE_ADDRESS
using System;
using System.Diagnostics;

static class LogonAudit
{
    private const string Source = "Microsoft-Windows-Security-Auditing";

    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("Usage: LogonAudit.exe ACCOUNT_NAME SOURCE_ADDRESS");
            return 2;
        }
        if (!EventLog.SourceExists(Source))
        {
            EventLog.CreateEventSource(Source, "Security");
        }
        // Laid out as Windows writes it: headings, then indented labels with tabs before the values.
        string message = "Ein Konto wurde erfolgreich angemeldet.\r\n\r\nNeue Anmeldung:\r\n"
            + "\tKontoname:\t\t" + args[0] + "\r\n\r\nNetzwerkinformationen:\r\n"
            + "\tQuellnetzwerkadresse:\t" + args[1];
        EventLog.WriteEntry(Source, message, EventLogEntryType.SuccessAudit, 4624);
        return 0;
    }
}
