/*
 * Runs CloudAccount against a local HTTP service that the LocalService fixture starts once for the
 * whole test class. LocalService picks a free loopback port, starts the Python script, and waits
 * until the port accepts connections. It also collects the script's printed lines, so Code can
 * pull out a confirmation or recovery code for an address. Each test signs up a fresh random
 * address. The callback given to CloudAccount writes the current token into stored, so tests can
 * see when a session is saved or cleared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ZalveRia.Tests {
// Starts stubs/local_service.py on a free loopback port and keeps its console for the mailed codes.
public sealed class LocalService : IDisposable {
    internal readonly string Url; readonly Process process; readonly List<string> lines = new List<string>();
    public LocalService() {
        // Binding to port 0 lets the OS choose a free port. The port is read and then released so
        // the script can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Url = "http://127.0.0.1:" + port;
        process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Paths.Root, "stubs", "local_service.py") + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Output events arrive on a thread-pool thread, so lines is locked here and while Code
        // reads it.
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        // Error output is read and discarded so its pipe never fills and stalls the script.
        process.ErrorDataReceived += (s, e) => { };
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        // Up to 100 attempts 100 ms apart, about ten seconds, before giving up.
        for (int i = 0; i < 100; i++) {
            try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return; } } catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The local stand-in did not start.");
    }
    internal string Code(string kind, string email) {
        // Polls for about five seconds and scans the newest lines first, so the latest code
        // printed for the address wins.
        for (int i = 0; i < 50; i++, Thread.Sleep(100)) lock (lines)
            for (int j = lines.Count - 1; j >= 0; j--) { var m = Regex.Match(lines[j], kind + " code for " + Regex.Escape(email) + ": (\\d+)"); if (m.Success) return m.Groups[1].Value; }
        throw new TimeoutException("No " + kind + " code printed.");
    }
    /// <summary>
    /// Kill throws InvalidOperationException when the process has already exited, and that case is
    /// ignored.
    /// </summary>
    public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } process.Dispose(); }
}

public class CloudTests : IClassFixture<LocalService> {
    readonly LocalService service; string stored = "unset";
    public CloudTests(LocalService value) { service = value; }
    /// <summary>
    /// stored starts as "unset" so a test can tell when the callback has written a value, including
    /// an empty one.
    /// </summary>
    CloudAccount Account(string key = "local-anon-key") { return new CloudAccount(new SupabaseTransport(new CloudConfig { Url = service.Url, Key = key }), t => stored = t); }
    static string NewEmail() { return Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test"; }
    CloudAccount Confirmed(string email) {
        // SignUp returns false while the address is unconfirmed. Verify with the printed code is
        // what opens the session.
        var a = Account(); Assert.False(a.SignUp(email, "first-pass"));
        a.Verify(email, service.Code("confirmation", email)); return a;
    }

    [Fact] public void SignUpNeedsTheCodeBeforeASession() {
        string email = NewEmail(); var a = Account();
        Assert.False(a.SignUp(email, "first-pass"));
        // SignUp writes an empty token through the callback, replacing "unset".
        Assert.False(a.SignedIn); Assert.Equal("", stored);
        Assert.Equal("Email not confirmed", Assert.Throws<IOException>(() => a.SignIn(email, "first-pass")).Message);
        Assert.Equal("Token has expired or is invalid", Assert.Throws<IOException>(() => a.Verify(email, "000000x")).Message);
        a.Verify(email, service.Code("confirmation", email));
        Assert.True(a.SignedIn); Assert.Equal(email, a.Email); Assert.NotEqual("", stored);
        // A new account has no save yet, so Latest returns null.
        Assert.Null(a.Latest());
    }

    [Fact] public void WrongPasswordIsRefusedAndLeavesNoSession() {
        string email = NewEmail(); var a = Confirmed(email);
        Assert.Equal("Invalid login credentials", Assert.Throws<IOException>(() => a.SignIn(email, "not-the-pass")).Message);
        Assert.False(a.SignedIn); Assert.Equal("", stored);
    }

    [Fact] public void RestoreRefreshesAndRotatesTheStoredToken() {
        string email = NewEmail(); Confirmed(email); string first = stored;
        var b = Account(); b.Restore(first);
        // Restore trades the refresh token for a new one, so stored changes. Reusing the first
        // token then fails because it has been rotated.
        Assert.Equal(email, b.Email); Assert.NotEqual(first, stored); Assert.Null(b.Latest());
        Assert.Contains("Refresh Token Not Found", Assert.Throws<IOException>(() => Account().Restore(first)).Message);
    }

    [Fact] public void StaleUploadIsRefused() {
        var a = Confirmed(NewEmail()); string payload = PortableSave.Encode(new EconomyState { Balance = 42 }, "Windows");
        // The third argument is the revision the caller last saw, and a negative value is refused
        // before any request. Uploading with 0 to an empty account gives revision 1. Sending 0
        // again is stale because the server is now at 1. Sending 1 moves it to 2.
        Assert.Throws<ArgumentException>(() => a.Upload(payload, "Windows", -1));
        Assert.Equal(1, a.Upload(payload, "Windows", 0).Revision);
        Assert.Contains("revision 1", Assert.Throws<IOException>(() => a.Upload(payload, "Windows", 0)).Message);
        CloudSave latest = a.Latest();
        Assert.Equal(1, latest.Revision); Assert.Equal(42, latest.State.Balance);
        Assert.Equal(2, a.Upload(payload, "Windows", 1).Revision);
    }

    [Fact] public void RecoverResetSignOutAndDelete() {
        string email = NewEmail(); var a = Confirmed(email);
        a.Recover(email); a.Reset(email, service.Code("recovery", email), "second-pass");
        Assert.True(a.SignedIn);
        a.SignOut(); Assert.False(a.SignedIn); Assert.Equal("", stored);
        // After Reset, the old password is refused and only the new one signs in.
        Assert.Throws<IOException>(() => a.SignIn(email, "first-pass"));
        a.SignIn(email, "second-pass"); a.DeleteAccount();
        Assert.False(a.SignedIn);
        Assert.Equal("Invalid login credentials", Assert.Throws<IOException>(() => a.SignIn(email, "second-pass")).Message);
    }

    [Fact] public void TransportFailuresCarryTheMessage() {
        Assert.Equal("Invalid API key", Assert.Throws<IOException>(() => Account("wrong-key").SignIn(NewEmail(), "x")).Message);
        // A port that was free a moment ago has nothing listening on it. A refused connection must
        // also surface as IOException.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var closed = new CloudAccount(new SupabaseTransport(new CloudConfig { Url = "http://127.0.0.1:" + port, Key = "k" }), t => { });
        Assert.Throws<IOException>(() => closed.SignIn(NewEmail(), "x"));
    }
}
}
