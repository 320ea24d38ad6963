/*
 * Declares the Windows calls HangWatch uses to walk top-level windows, map each window to its
 * owning process and thread, test whether it is hung, open the process or thread, read its memory
 * and thread information, and write a minidump. The class holds no state. Every handle returned by
 * OpenProcess or OpenThread is owned by the caller and has to be released with CloseHandle.
 */
using System.Runtime.InteropServices;

namespace PrideBex.Launcher.Core;

/// <summary>The Windows calls HangWatch uses to find hung game windows and write a dump.</summary>
internal static class HangNative
{
    /// <summary>
    /// Returning false from the callback stops EnumWindows early, and lParam receives whatever
    /// value was passed to EnumWindows.
    /// </summary>
    public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    /// <summary>MINIDUMP_CALLBACK_ROUTINE: (CallbackParam, CallbackInput, CallbackOutput).</summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate bool MiniDumpCallback(IntPtr param, IntPtr input, IntPtr output);

    /// <summary>dbghelp.h packs its structures to 4 bytes.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct MINIDUMP_CALLBACK_INFORMATION
    {
        /// <summary>
        /// Holds a native function pointer, such as one made from a MiniDumpCallback delegate. That
        /// delegate has to stay referenced until MiniDumpWriteDump returns, or the pointer dangles.
        /// </summary>
        public IntPtr CallbackRoutine;
        public IntPtr CallbackParam;
    }

    /// <summary>
    /// NtQueryInformationThread fills this struct by offset, so field order and sizes must match
    /// the native layout. The IntPtr fields make its size differ between 32-bit and 64-bit
    /// processes, so the length argument must equal Marshal.SizeOf of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct THREAD_BASIC_INFORMATION
    {
        public int ExitStatus;
        public IntPtr TebBaseAddress;
        public IntPtr UniqueProcess;
        public IntPtr UniqueThread;
        public UIntPtr AffinityMask;
        public int Priority;
        public int BasePriority;
    }

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int processId);

    [DllImport("user32.dll")]
    public static extern bool IsHungAppWindow(IntPtr hwnd);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern IntPtr OpenThread(uint access, bool inherit, int threadId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// wow64 comes back true when the process is a 32-bit process running on 64-bit Windows.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool IsWow64Process(IntPtr process, out bool wow64);

    /// <summary>
    /// size is the number of bytes copied into buffer, so it must not exceed buffer.Length; read
    /// reports how many bytes were actually copied.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, nint size, out nint read);

    /// <summary>
    /// Returns an NTSTATUS, where zero is success and negative values are failures. It does not
    /// report errors through GetLastError.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQueryInformationThread(IntPtr thread, int infoClass,
        ref THREAD_BASIC_INFORMATION info, int length, IntPtr returnLength);

    [DllImport("dbghelp.dll", SetLastError = true)]
    public static extern bool MiniDumpWriteDump(IntPtr process, uint processId, IntPtr file, uint dumpType,
        IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);
}
