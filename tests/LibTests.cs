/*
 * Checks that IsValidIPv4 accepts the boundary addresses and rejects wrong part counts, empty
 * parts, signs, letters and null. It also checks that SockPrintLine delivers a newline-terminated
 * line to a loopback listener and returns quietly when nothing listens.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using NordazaLib;
using Xunit;

public class LibTests
{
    [Theory]
    [InlineData("0.0.0.0", true)]
    [InlineData("127.0.0.1", true)]
    [InlineData("255.255.255.255", true)]
    [InlineData("256.0.0.1", false)]
    [InlineData("1.2.3", false)]
    [InlineData("1.2.3.4.5", false)]
    [InlineData("1..2.3", false)]
    [InlineData("a.b.c.d", false)]
    [InlineData("1.2.3.-4", false)]
    [InlineData("-", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void IsValidIPv4AcceptsOnlyFourDecimalParts(string text, bool valid)
    {
        // "1..2.3" fails on its empty part, "1.2.3.-4" on the non-digit sign, and null before
        // Split is reached.
        Assert.Equal(valid, Lib.IsValidIPv4(text));
    }

    [Fact]
    public void SockPrintLineDeliversTheLineAndSurvivesAClosedPort()
    {
        // Port 0 lets the operating system pick a free port, which is then read back from
        // LocalEndpoint.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            Lib.SockPrintLine("127.0.0.1", port, "hallo", 2000);
            // The connection already sits in the backlog; Poll waits up to 5,000,000 µs (5 s) so
            // that Accept cannot block forever.
            Assert.True(listener.Server.Poll(5000000, SelectMode.SelectRead));
            using (TcpClient client = listener.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream()))
            {
                Assert.Equal("hallo", reader.ReadLine());
            }
        }
        finally
        {
            listener.Stop();
        }
        // The port is closed after Stop, so the connection fails; the call must still return,
        // because the error is only logged.
        Lib.SockPrintLine("127.0.0.1", port, "niemand", 2000);
    }
}
