/*
 * Each test starts the built launcher as a child process, with XDG_DATA_HOME pointed into a fresh
 * temporary folder, and talks to it over the line protocol of its standard input and output. Lines
 * beginning "response=" fill a blocking queue that Ask waits on, and standard error lines are kept
 * so tests can check which commands the launcher issued. The OpenVPN tests write a profile into a
 * fake package folder, then reach the tunnel through its management port. Dispose kills whatever
 * is still running and removes the temporary folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// One class: the OpenVPN tests share the fixed management port 1357, so nothing here runs in parallel.
public sealed class LauncherTests : IDisposable
{
    private readonly string dataHome = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// On Linux a backslash is an ordinary character, so this is a single folder literally named
    /// "AppData\Local", distinct from the AppData/Local folder made for XDG_DATA_HOME.
    /// </summary>
    private string Packages => Path.Combine(dataHome, @"AppData\Local", "Packages");
    private readonly BlockingCollection<string> responses = new();
    private readonly ConcurrentQueue<string> errors = new();
    private readonly Process launcher;

    // Started as the README starts it (dotnet run --project src): the built launcher in its own folder.
    public LauncherTests()
    {
        // The launcher's build output mirrors the tests' own, e.g. .../tests/bin/Debug/net8.0/
        // becomes .../src/bin/Debug/net8.0/Launcher.
        var startInfo = new ProcessStartInfo(AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/") + "Launcher")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // LocalApplicationData is XDG_DATA_HOME, read only while that folder exists.
        startInfo.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(dataHome, "AppData", "Local")).FullName;
        launcher = new Process { StartInfo = startInfo };
        // Other output lines are dropped, so each response taken by Ask is an answer and not log
        // text.
        launcher.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("response=") == true) responses.Add(e.Data); };
        launcher.ErrorDataReceived += (_, e) => { if (e.Data != null) errors.Enqueue(e.Data); };
        launcher.Start();
        launcher.BeginOutputReadLine();
        launcher.BeginErrorReadLine();
    }

    public void Dispose()
    {
        // Killing the whole tree also ends any openvpn process the launcher started.
        if (!launcher.HasExited) launcher.Kill(true);
        Directory.Delete(dataHome, true);
    }

    private void Send(string line) => launcher.StandardInput.WriteLine(line);

    private string Ask(string line)
    {
        Send(line);
        // Waits up to 30 seconds; the failure message names the request that went unanswered.
        Assert.True(responses.TryTake(out var response, TimeSpan.FromSeconds(30)), $"no answer to '{line}'");
        return response;
    }

    private void Quit()
    {
        Assert.Equal("response=True", Ask("request=Quit"));
        launcher.WaitForExit();
    }

    // The package folder, as the app leaves it, with the filter word that runOpenVPN looks for.
    private string MakePackage()
    {
        // From tests/bin/Debug/net8.0/ the four ".." steps reach the repository root, where the
        // word is read from the Contains call in src/Program.cs.
        var filter = Regex.Match(File.ReadAllText(AppContext.BaseDirectory + "../../../../src/Program.cs"), @"x\.FullName\.Contains\(""(\w+)""\)").Groups[1].Value;
        var package = Path.Combine(Packages, $"App.{filter}_1");
        // With the backslash this is one folder named "App.word_1\LocalState" beside the package
        // folder, and it is the folder returned for the profile.
        Directory.CreateDirectory(package + @"\LocalState");
        Directory.CreateDirectory(package);
        // Done last so the package folder's last write time stays one minute in the future.
        Directory.SetLastWriteTime(package, DateTime.Now.AddMinutes(1));
        return package + @"\LocalState";
    }

    [Fact]
    public void QuitIsAnsweredAndEndsTheLauncher()
    {
        Quit();
        Assert.Equal(0, launcher.ExitCode);
    }

    [Fact]
    public void UnknownAndEmptyRequestsGetNoAnswerAndClosingTheServiceEndsTheLauncher()
    {
        Send("request=Connect");
        Send("");
        // Kill is answered even with no tunnel running.
        Assert.Equal("response=True", Ask("request=Kill"));
        launcher.StandardInput.Close();
        Assert.True(launcher.WaitForExit(10000));
        // The parameterless wait also lets the redirected output finish, so the queue is complete
        // before it is checked.
        launcher.WaitForExit();
        // Kill's answer was already taken, so anything left here came from the unknown or the
        // empty request.
        Assert.Empty(responses);
    }

    [Fact]
    public void EnableAndDisableSetTheIpv6BindingOfEveryAdapter()
    {
        Assert.Equal("response=True", Ask("request=Enable"));
        Assert.Equal("response=True", Ask("request=Disable"));
        Quit();
        Assert.Contains(errors, line => line.Contains("Enable-NetAdapterBinding") && line.Contains("ms_tcpip6"));
        Assert.Contains(errors, line => line.Contains("Disable-NetAdapterBinding") && line.Contains("ms_tcpip6"));
    }

    [Fact]
    public void OpenVpnStartsTheTunnelAndKillStopsIt()
    {
        using var key = ECDsa.Create();
        // A one-day self-signed certificate, only so the profile has a well-formed ca block.
        using var ca = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
        File.WriteAllText(MakePackage() + "/profile.ovpn",
            $"client\ndev tun\nremote 127.0.0.1 1194 udp\nauth-user-pass\n<ca>\n{ca.ExportCertificatePem()}\n</ca>\n");

        Assert.Equal("response=True", Ask("request=OpenVPN"));
        using var management = new TcpClient();
        // About 50 tries 200 ms apart, roughly 10 s; after that the filter fails and the
        // SocketException ends the test.
        for (var tries = 0; !management.Connected; tries++)
        {
            try { management.Connect("127.0.0.1", 1357); }
            catch (SocketException) when (tries < 50) { Thread.Sleep(200); }
        }
        management.ReceiveTimeout = 10000;
        using var reader = new StreamReader(management.GetStream());
        Assert.StartsWith(">INFO:OpenVPN Management Interface", reader.ReadLine());
        using var writer = new StreamWriter(management.GetStream()) { AutoFlush = true };
        writer.WriteLine("pid");
        string line;
        // "SUCCESS: pid=" is 13 characters, so "SUCCESS: pid=4242" yields "4242" for the /proc
        // path.
        while (!(line = reader.ReadLine()).StartsWith("SUCCESS: pid=")) { }
        // OpenSSL's security level stands: weak ciphers, short keys and broken hashes stay refused.
        Assert.DoesNotContain("SECLEVEL=0", File.ReadAllText($"/proc/{line[13..]}/cmdline"));

        Assert.Equal("response=True", Ask("request=Kill"));
        reader.ReadToEnd(); // returns once openvpn has ended and closed the connection; throws after 10 s
        Quit();
    }

    [Fact]
    public void OpenVpnWithoutPackageOrProfileFails()
    {
        Directory.CreateDirectory(Packages);
        // First without any package folder, then with a package folder that holds no profile.ovpn.
        Assert.Equal("response=False", Ask("request=OpenVPN"));
        MakePackage();
        Assert.Equal("response=False", Ask("request=OpenVPN"));
        Quit();
    }
}
