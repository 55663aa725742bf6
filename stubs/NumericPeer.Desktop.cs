// Stand-in for the Windows calls of NumericPeer (src/NumericPeer.Windows.cs), compiled instead of them on every
// system but Windows. The desktop is a state file, "<window> <owner pid>", that the Chrome stand-in writes;
// pipe peers are read from the Unix socket behind the pipe, and parents from /proc.
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal static partial class NumericPeer
{
    static readonly string DesktopFile = Path.Combine(Path.GetTempPath(), "numeric-desktop");

    [StructLayout(LayoutKind.Sequential)]
    struct Credentials
    {
        public int Pid, Uid, Gid;
    }

    [DllImport("libc", SetLastError = true)]
    static extern int getsockopt(SafePipeHandle socket, int level, int option, out Credentials value, ref int length);

    // No file means no foreground window.
    static (nint Window, int Owner) Desktop()
    {
        try
        {
            var parts = File.ReadAllText(DesktopFile).Split(' ');
            return (nint.Parse(parts[0]), int.Parse(parts[1]));
        }
        catch (FileNotFoundException) { return (0, 0); }
    }

    internal static nint GetForegroundWindow() => Desktop().Window;

    // Only the window in the file has a known owner.
    internal static int WindowProcess(nint window) => Desktop() is var (front, owner) && window != 0 && window == front ? owner : 0;

    internal static nint TopLevel(nint window) => window;

    static int ClientProcess(NamedPipeServerStream pipe) => PeerProcess(pipe.SafePipeHandle);

    static int ServerProcess(NamedPipeClientStream pipe) => PeerProcess(pipe.SafePipeHandle);

    static int PeerProcess(SafePipeHandle socket)
    {
        var length = Marshal.SizeOf<Credentials>();
        // SOL_SOCKET is 1 and SO_PEERCRED 17 on Linux.
        return getsockopt(socket, 1, 17, out var peer, ref length) == 0 ? peer.Pid : throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    // The parent id is the second field after the command name, which is in parentheses and may hold spaces.
    static int ParentProcess(int pid)
    {
        var stat = File.ReadAllText($"/proc/{pid}/stat");
        return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
    }
}
