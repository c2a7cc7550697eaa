/*
 * Each test builds a temporary folder holding the executable, log4net and a generated config, and
 * starts processes there. The stub directory comes first on PATH, and the folder has its own Mono
 * event log. Standard output and error of all processes go into one shared buffer, while a
 * background thread stores each line that reaches the fake login server. Tests poll for expected
 * text instead of waiting fixed times. Dispose kills any process still running, stops the server
 * and deletes the folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NordazaLib;
using Xunit;

/// <summary>
/// Runs the built LoginMonitor.exe under mono, as a user starts it, in a folder of its own, and
/// collects what arrives at a login server on 127.0.0.1:LOGIN_PORT. The ports are fixed, so all
/// of these tests stay in this one class and run one after another.
/// </summary>
public class LoginMonitorJobTests : IDisposable
{
    private static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Runs once when the type is initialised, walking up from the build directory until a "stubs"
    /// folder holding ipconfig.exe is found.
    /// </summary>
    private static readonly string StubsDir = FindStubs();
    private readonly List<string> folders = new List<string>();
    private readonly List<Process> processes = new List<Process>();
    private readonly List<string> received = new List<string>();
    /// <summary>
    /// xUnit creates a new instance for each test, so this fixed port is bound and released once
    /// per test.
    /// </summary>
    private readonly TcpListener server = new TcpListener(IPAddress.Loopback, Global.LOGIN_PORT);
    private readonly StringBuilder output = new StringBuilder();

    public LoginMonitorJobTests()
    {
        server.Start();
        // The thread ends when server.Stop makes AcceptTcpClient throw, and the catch swallows
        // that exception. Running in the background, it does not keep the test host alive.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = server.AcceptTcpClient())
                    {
                        // Only the first line of each connection is recorded.
                        string line = new StreamReader(client.GetStream()).ReadLine();
                        lock (received) { received.Add(line); }
                    }
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        // Waiting for each killed process to exit means the executable is no longer running when
        // its folder is deleted.
        foreach (Process process in processes.Where(process => !process.HasExited))
        {
            process.Kill();
            process.WaitForExit();
        }
        server.Stop();
        folders.ForEach(folder => Directory.Delete(folder, true));
    }

    private static string FindStubs()
    {
        string dir = BuildDir;
        while (!File.Exists(Path.Combine(dir, "stubs", "ipconfig.exe")))
        {
            dir = Path.GetDirectoryName(dir);
        }
        return Path.Combine(dir, "stubs");
    }

    private string NewFolder(string servers = "127.0.0.1", bool refreshSession = false)
    {
        string folder = Path.Combine(Path.GetTempPath(), "LoginMonitorTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        folders.Add(folder);
        File.Copy(Path.Combine(BuildDir, "LoginMonitor.exe"), Path.Combine(folder, "LoginMonitor.exe"));
        File.Copy(Path.Combine(BuildDir, "log4net.dll"), Path.Combine(folder, "log4net.dll"));
        // refreshSession is formatted as "True" or "False", and bool.TryParse in Config accepts
        // both.
        File.WriteAllText(Path.Combine(folder, "LoginMonitor.exe.config"), string.Format(
            "<configuration><appSettings><add key=\"servers\" value=\"{0}\" />"
            + "<add key=\"refreshSession\" value=\"{1}\" /><add key=\"excludeAdmin\" value=\"true\" />"
            + "</appSettings></configuration>", servers, refreshSession));
        return folder;
    }

    private Process Start(string program, string folder, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", program + " " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Puts the stub programs ahead of the system ones, using the Unix ':' separator.
        info.EnvironmentVariables["PATH"] = StubsDir + ":" + Environment.GetEnvironmentVariable("PATH");
        // LogonAudit and the monitor started in the same folder share this event store, so entries
        // from one test never reach another.
        info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(folder, "eventlog");
        Process process = Process.Start(info);
        processes.Add(process);
        // Both pipes are drained at once, so neither can fill up and stall the child process.
        Collect(process.StandardOutput);
        Collect(process.StandardError);
        return process;
    }

    // Own threads rather than BeginOutputReadLine, whose reads under Mono hold pool threads.
    private void Collect(StreamReader reader)
    {
        new Thread(() =>
        {
            for (string line; (line = reader.ReadLine()) != null; )
            {
                lock (output) { output.AppendLine(line); }
            }
        }) { IsBackground = true }.Start();
    }

    private Process StartMonitor(string folder)
    {
        Process process = Start("LoginMonitor.exe", folder);
        // WaitFor does not fail on timeout, so a missing start message only shows up in later
        // assertions; the extra second gives the monitor time to settle.
        WaitFor(() => Output.Contains("NxClient Watcher-Thread gestartet"), 20);
        Thread.Sleep(1000);
        return process;
    }

    private void Logon(string folder, string user, string address)
    {
        // Each entry is fully written before the next logon starts, which keeps the events in
        // order.
        Assert.True(Start(Path.Combine(BuildDir, "LogonAudit.exe"), folder, user, address).WaitForExit(20000));
    }

    private string Output
    {
        get { lock (output) { return output.ToString(); } }
    }

    private List<string> Received(string prefix)
    {
        // Copies the list under the lock so the caller can enumerate it while the accept thread
        // keeps adding.
        lock (received) { return received.Where(line => line.StartsWith(prefix)).ToList(); }
    }

    private static void WaitFor(Func<bool> condition, int seconds)
    {
        // Polls every 100 ms and simply returns when the time runs out.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < end)
        {
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Example: at second 45 with a latestSecond of 40 it sleeps 16 s and wakes near second 1 of
    /// the next minute, so the steps that follow stay within one clock minute.
    /// </summary>
    private static void WaitForFreshMinute(int latestSecond)
    {
        if (DateTime.Now.Second > latestSecond)
        {
            Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        }
    }

    [Fact]
    public void LogonFromEventLogIsSentOnceAndSkipsMachinesNonIPv4AndAdministrators()
    {
        string folder = NewFolder();
        StartMonitor(folder);
        WaitForFreshMinute(40);
        Logon(folder, "Alice", "127.0.0.5");
        Logon(folder, "PC01$", "127.0.0.6");
        Logon(folder, "Bob", "-");
        Logon(folder, "Administrator", "127.0.0.7");
        Logon(folder, "Alice", "127.0.0.5");
        // The repeated Alice logon produces the "already present" message, so seeing it means all
        // five entries have been handled.
        WaitFor(() => Output.Contains("Anmeldungseintrag für Benutzer Alice ist bereits vorhanden"), 10);
        Thread.Sleep(1000);
        Assert.Equal(new[] { "(nx) 0x01127.0.0.56384e2b2184bcbf58eccf10ca7a6563cSHARED_SECRET_PLACEHOLDER" },
            Received("(nx) 0x01127."));
    }

    [Fact]
    public void ClientsFromIpconfigThatAreNoAddressesAreIgnored()
    {
        StartMonitor(NewFolder());
        WaitFor(() => Output.Contains("- Eintrag wird ignoriert."), 10);
        Thread.Sleep(1000);
        // An entry named "Physische Adresse" was taken as a computer name; it cannot be resolved,
        // so it is logged and nothing is sent for it.
        Assert.Contains("# Konnte Computernamen (C) nicht auflösen: Physische Adresse", Output);
        Assert.Empty(Received("(nx) 0x01Physische Adresse"));
    }

    [Fact]
    public void RememberedClientIsSentAgainAfterAMinute()
    {
        // Waits past minute 59 so that the wait of up to 75 s below does not cross into a new
        // hour.
        if (DateTime.Now.Minute == 59)
        {
            Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        }
        string folder = NewFolder(refreshSession: true);
        StartMonitor(folder);
        Logon(folder, "Alice", "127.0.0.5");
        // With refreshSession on, the client is sent again about a minute later; 75 s leaves room
        // for exactly one resend.
        WaitFor(() => Received("(nx) 0x01127.0.0.5").Count >= 2, 75);
        Assert.Equal(2, Received("(nx) 0x01127.0.0.5").Count);
        Assert.Contains("# Aktualisiere Sessioninformationen für Client 127.0.0.5: Alice", Output);
    }

    [Fact]
    public void StopFileEndsTheProgramButAnOldOneIsDeletedAtTheStart()
    {
        string folder = NewFolder();
        string stopFile = Path.Combine(folder, NxPath.STOP_FILE);
        File.WriteAllText(stopFile, "");
        Process process = StartMonitor(folder);
        // A stop file left over from before is removed at startup, and the program keeps running
        // afterwards.
        Assert.False(File.Exists(stopFile));
        Assert.False(process.WaitForExit(2000));
        File.WriteAllText(stopFile, "");
        Assert.True(process.WaitForExit(10000));
        // A new stop file ends the program with exit code 255, and the file is removed on the way
        // out.
        Assert.Equal(255, process.ExitCode);
        Assert.False(File.Exists(stopFile));
    }

    [Fact]
    public void ListenerAcceptsAndASecondInstanceExits()
    {
        StartMonitor(NewFolder());
        using (TcpClient client = new TcpClient())
        {
            // A successful connect shows that the first instance is listening on MY_PORT.
            client.Connect(IPAddress.Loopback, Global.MY_PORT);
        }
        // The second instance runs in its own folder but needs the same port, so its bind fails
        // and it exits with 255.
        Process second = Start("LoginMonitor.exe", NewFolder());
        Assert.True(second.WaitForExit(20000));
        Assert.Equal(255, second.ExitCode);
        Assert.Contains("Bind auf TCP/8552 fehlgeschlagen", Output);
    }

    [Fact]
    public void SettingsWithoutServerEndTheProgram()
    {
        // An empty "servers" value gives an empty server array, so IsValid is false and the
        // program exits with 255.
        Process process = Start("LoginMonitor.exe", NewFolder(servers: ""));
        Assert.True(process.WaitForExit(20000));
        Assert.Equal(255, process.ExitCode);
        Assert.Contains("Konfiguration ist ungültig", Output);
    }

    [Fact]
    public void LogsOlderThanTenDaysAreDeletedAtTheStart()
    {
        string folder = NewFolder();
        string logFile = Path.Combine(folder, NxPath.LOG_FILENAME);
        // Rotated logs carry the ".yyyyMMdd" suffix; the file 11 days old must go and the one from
        // yesterday must stay.
        string old = logFile + DateTime.Now.AddDays(-11).ToString(".yyyyMMdd");
        string recent = logFile + DateTime.Now.AddDays(-1).ToString(".yyyyMMdd");
        Directory.CreateDirectory(Path.GetDirectoryName(logFile));
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");
        StartMonitor(folder);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.True(File.Exists(logFile));
    }
}
