/*
 * Declares the Windows calls behind NumericPeer: the foreground window and the process that owns
 * it, the process at the other end of a named pipe, and the parent of a process. The shared half
 * of NumericPeer checks a pipe peer's executable against the install markers and walks parent ids
 * up to the browser. When a pipe or parent query fails, it throws Win32Exception, which
 * ExpectedFailure counts as an expected failure.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// The Windows calls of NumericPeer: the foreground window and its owner, pipe peers and process parents.
/// </summary>
internal static partial class NumericPeer
{
    /// <summary>
    /// RootAncestor is GA_ROOT for GetAncestor, and 0x1000 is the PROCESS_QUERY_LIMITED_INFORMATION
    /// access right for OpenProcess.
    /// </summary>
    const uint RootAncestor = 2, QueryLimitedInformation = 0x1000;

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint window, out uint pid);

    [DllImport("user32.dll")]
    static extern nint GetAncestor(nint window, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);

    [DllImport("ntdll.dll")]
    static extern int NtQueryInformationProcess(SafeProcessHandle process, int infoClass, out BasicInformation info, int size, out int returned);

    /// <summary>
    /// The six pointer-sized fields give the size that is passed as the buffer length. Only
    /// InheritedFromUniqueProcessId, the parent id, is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BasicInformation
    {
        public nint ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
    }

    /// <summary>
    /// GetWindowThreadProcessId returns a thread id of 0 on failure, and the owner is then reported
    /// as 0.
    /// </summary>
    internal static int WindowProcess(nint window) => GetWindowThreadProcessId(window, out var pid) == 0 ? 0 : (int)pid;

    /// <summary>
    /// GA_ROOT walks a child window up to its top-level window.
    /// </summary>
    internal static nint TopLevel(nint window) => GetAncestor(window, RootAncestor);

    /// <summary>
    /// SetLastError = true lets the parameterless Win32Exception pick up the error that the failed
    /// call left.
    /// </summary>
    static int ClientProcess(NamedPipeServerStream pipe) => GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid) ? (int)pid : throw new Win32Exception();

    static int ServerProcess(NamedPipeClientStream pipe) => GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid) ? (int)pid : throw new Win32Exception();

    static int ParentProcess(int pid)
    {
        // The limited query right is enough for basic information, and the using statement closes
        // the handle.
        using var process = OpenProcess(QueryLimitedInformation, false, pid);
        if (process.IsInvalid) throw new Win32Exception();
        // Class 0 is ProcessBasicInformation; a negative status is a failure.
        var status = NtQueryInformationProcess(process, 0, out var info, Marshal.SizeOf<BasicInformation>(), out _);
        // A parent id of 0 ends the loop in BrowserAncestor.
        return status < 0 ? throw new Win32Exception(status) : (int)info.InheritedFromUniqueProcessId;
    }
}
