/*
 * Runs the built executable both as router and as native messaging host, with install markers
 * written beside the test output. It also checks NumericPeer and NumericBrowserHost in process
 * when no markers are present. InstalledTests points TMPDIR at a folder per test, so the router's
 * pipe socket and the desktop file written by the chrome program stay apart between tests. Router
 * output is awaited line by line with a three-second limit. Dispose kills leftover processes and
 * removes the markers and the folder.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Xunit;

/// <summary>
/// The router and the host as the built executable, installed beside the tests, on the stand-in desktop and Chrome;
/// each test gets its own temp folder, which holds the router's pipe and the desktop file.
/// </summary>
public sealed class InstalledTests : IDisposable
{
    static readonly string Folder = AppContext.BaseDirectory;
    /// <summary>
    /// These names must match NumericPeer.Installed: the host marker and the router edition V1,
    /// which is also the edition in the pipe name.
    /// </summary>
    static readonly string[] Markers = [Path.Combine(Folder, "numeric-host.installed"), Path.Combine(Folder, "numeric-router-V1.installed")];
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("numeric-").FullName;
    readonly List<Process> started = [];

    public InstalledTests()
    {
        // The markers must exist before any process starts, because the router and the host check
        // for them at launch.
        foreach (var marker in Markers) File.WriteAllText(marker, "");
    }

    Process Start(string program, params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Folder, program), args) { RedirectStandardInput = true, RedirectStandardOutput = true };
        // On Unix, Path.GetTempPath follows TMPDIR, so the desktop file and the pipe socket land
        // in temp.
        start.Environment["TMPDIR"] = temp;
        var process = Process.Start(start)!;
        started.Add(process);
        return process;
    }

    static async Task Expect(Process router, string line)
    {
        using var timeout = new CancellationTokenSource(3000);
        // Lines are skipped until the wanted one appears, since the router prints only on a
        // change. After three seconds, the timeout cancels the read and fails the test.
        while (await router.StandardOutput.ReadLineAsync(timeout.Token) != line) { }
    }

    [Fact]
    public async Task RouterReportsTheBrowserFieldThroughTheHost()
    {
        var router = Start("NumericBrowser");
        // The router's first line shows that it is running before the chrome program launches its
        // host.
        await Expect(router, "not numeric");
        var chrome = Start("chrome", Path.Combine(Folder, "NumericBrowser"));
        // Each pair is the line typed into chrome and the line the router must then print. "away"
        // brings another process's window to the front while the field stays numeric.
        foreach (var (typed, shown) in new[] { ("numeric", "numeric"), ("text", "not numeric"), ("numeric", "numeric"), ("away", "not numeric") })
        {
            chrome.StandardInput.WriteLine(typed);
            await Expect(router, shown);
        }
        // Closing chrome's input ends its loop, and chrome then returns its host's exit code.
        chrome.StandardInput.Close();
        await chrome.WaitForExitAsync();
        Assert.Equal(0, chrome.ExitCode);
    }

    [Fact]
    public async Task RouterDropsAPipeClientThatIsNotAHostUnderABrowser()
    {
        var router = Start("NumericBrowser");
        await Expect(router, "not numeric");
        // Off Windows a rooted pipe name is the socket's path, here inside the router's temp folder.
        using var pipe = new NamedPipeClientStream(".", Path.Combine(temp, "CoreFxPipe_" + NumericPeer.PipeName("V1")), PipeDirection.InOut);
        await pipe.ConnectAsync(3000);
        // A read of 0 bytes within three seconds means the router closed the connection.
        Assert.Equal(0, await pipe.ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(3)));
    }

    [Fact]
    public async Task HostRefusesAParentThatIsNotABrowser()
    {
        // The host's parent is the test runner, and no process named chrome is found within three
        // levels.
        var host = Start("NumericBrowser", "chrome-extension://EXTENSION_ID_PLACEHOLDER/", "--parent-window=16");
        await host.WaitForExitAsync();
        Assert.Equal(1, host.ExitCode);
    }

    public void Dispose()
    {
        foreach (var process in started)
        {
            // Kill(true) also ends the host that chrome started.
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
        foreach (var marker in Markers) File.Delete(marker);
        Directory.Delete(temp, true);
    }
}

public sealed class UninstalledTests
{
    [Fact]
    public void HostHandlesOnlyNativeMessagingLaunchesAndRefusesTheWrongOnes()
    {
        // False means the arguments are not a native messaging launch, so Program runs the router.
        Assert.False(NumericBrowserHost.TryRun([], out _));
        Assert.False(NumericBrowserHost.TryRun(["--router"], out _));
        // Another extension's origin counts as a host launch but is refused with exit code 1.
        Assert.True(NumericBrowserHost.TryRun(["chrome-extension://another/"], out var exitCode));
        Assert.Equal(1, exitCode);
        // The test runner carries no host marker.
        Assert.True(NumericBrowserHost.TryRun(["chrome-extension://EXTENSION_ID_PLACEHOLDER/"], out exitCode));
        Assert.Equal(1, exitCode);
    }

    [Fact]
    public void RouterIsNotCreatedWithoutItsMarker() => Assert.Null(NumericBrowserBridge.CreateIfInstalled());

    [Fact]
    public void MarkersAreTheRouterEditionsAndTheHostEach()
    {
        var folder = Directory.CreateTempSubdirectory("numeric-").FullName;
        try
        {
            var path = Path.Combine(folder, "NumericBrowser");
            File.WriteAllText(Path.Combine(folder, "numeric-router-V1.installed"), "");
            // Router markers are per edition, and the host marker is separate.
            Assert.True(NumericPeer.Installed(path, "V1"));
            Assert.False(NumericPeer.Installed(path, "V2"));
            Assert.False(NumericPeer.Installed(path));
            File.WriteAllText(Path.Combine(folder, "numeric-host.installed"), "");
            Assert.True(NumericPeer.Installed(path));
            Assert.False(NumericPeer.Installed(null, "V1"));
            Assert.NotEqual(NumericPeer.PipeName("V1"), NumericPeer.PipeName("V2"));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void OnlyPeerAndFrameFailuresAreExpected()
    {
        // EndOfStreamException derives from IOException, so it counts as expected.
        Assert.True(NumericPeer.ExpectedFailure(new EndOfStreamException()));
        Assert.True(NumericPeer.ExpectedFailure(new JsonException()));
        Assert.True(NumericPeer.ExpectedFailure(new Win32Exception()));
        // NullReferenceException is not in the list, so ExpectedFailure returns false for it.
        Assert.False(NumericPeer.ExpectedFailure(new NullReferenceException()));
    }
}
