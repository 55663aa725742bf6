using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

/// <summary>
/// Install markers, pipe names and the checks of who is at the other end of a pipe, shared by the router
/// and the host. The desktop, pipe-peer and parent calls are in NumericPeer.Windows.cs.
/// </summary>
internal static partial class NumericPeer
{
    /// <summary>A process id with its start time, so a reused id never passes for the same process.</summary>
    internal sealed record ProcessIdentity(int Pid, DateTime Started);

    // The install step puts one marker per router edition, and one for the browser host, beside the executable.
    internal static bool Installed(string? path, string edition) => Marked(path, $"numeric-router-{edition}.installed");

    internal static bool Installed(string? path) => Marked(path, "numeric-host.installed");

    static bool Marked(string? path, string marker) => path != null && File.Exists(Path.Combine(Path.GetDirectoryName(path) ?? "", marker));

    internal static string PipeName(string edition) => $"NumericBrowser.{edition}.{Environment.UserName}";

    internal static ProcessIdentity? TrustedClient(NamedPipeServerStream pipe)
    {
        var pid = ClientProcess(pipe);
        return Installed(ExecutablePath(pid)) ? BrowserAncestor(pid) : null;
    }

    internal static bool TrustedServer(NamedPipeClientStream pipe, string edition) => Installed(ExecutablePath(ServerProcess(pipe)), edition);

    internal static ProcessIdentity? BrowserAncestor(int pid)
    {
        // Chrome on Windows starts a host through cmd.exe, so the browser is looked for a few levels up.
        for (var level = 0; level < 3 && (pid = ParentProcess(pid)) > 0; level++)
        {
            using var process = Process.GetProcessById(pid);
            if (process.ProcessName.Equals("chrome", StringComparison.OrdinalIgnoreCase)) return new(pid, process.StartTime);
        }
        return null;
    }

    internal static bool IsForeground(nint window, ProcessIdentity browser) => window != 0 && GetForegroundWindow() == window && WindowProcess(window) == browser.Pid;

    internal static bool ExpectedFailure(Exception ex) => ex is IOException or ObjectDisposedException or OperationCanceledException or TimeoutException
        or UnauthorizedAccessException or InvalidOperationException or ArgumentException or Win32Exception or JsonException;

    static string? ExecutablePath(int pid)
    {
        using var process = Process.GetProcessById(pid);
        return process.MainModule?.FileName;
    }
}
