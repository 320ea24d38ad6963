using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PrideBex.Launcher.Core;

/// <summary>
/// Notices when one of TGame.exe's visible windows stops responding and writes a dump of the
/// game process into the dumps folder, keeping only the newest few for a later upload.
/// </summary>
public static class HangWatch
{
    /// <summary>How long a game window may stay unresponsive before it counts as hung.</summary>
    public static readonly TimeSpan Threshold = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Pruning after each write keeps this many newest dumps, counting the one just written.
    /// </summary>
    private const int KeepDumps = 2;

    public static string DumpFolder => Path.Combine(GameInstall.AppData, "dumps");

    /// <summary>Is one of the game's visible windows unresponsive right now?</summary>
    public static bool IsHung(int pid)
    {
        var hung = false;
        HangNative.EnumWindows((hwnd, _) =>
        {
            // GetWindowThreadProcessId returns 0 on failure, so a window whose owner cannot be
            // read is skipped rather than matched.
            if (HangNative.IsWindowVisible(hwnd)
                && HangNative.GetWindowThreadProcessId(hwnd, out var windowPid) != 0
                && windowPid == pid
                && HangNative.IsHungAppWindow(hwnd))
            {
                hung = true;
                // Returning false stops EnumWindows at the first hung window; the flag is already
                // set, so no other window is checked.
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return hung;
    }

    /// <summary>
    /// Writes a dump of the hung game and returns its path, or null if the process could not be
    /// opened or the write failed. Only the newest dumps are kept.
    ///
    /// The dump holds thread info, indirectly referenced memory, unloaded modules and handle data;
    /// for a WOW64 game the 32-bit TEBs and stacks are added through the memory callback.
    /// </summary>
    public static string? WriteDump(int pid)
    {
        try
        {
            Directory.CreateDirectory(DumpFolder);
            // The fixed-width UTC stamp makes name order match time order, which pruning and
            // Newest rely on. A second dump within the same second hits CreateNew, throws
            // IOException and returns null below.
            var path = Path.Combine(DumpFolder, $"tgame-hang-{DateTime.UtcNow:yyyyMMdd-HHmmss}.dmp");
            // PROCESS_QUERY_INFORMATION | PROCESS_VM_READ | PROCESS_DUP_HANDLE (the handle data
            // needs it)
            var process = HangNative.OpenProcess(0x0400 | 0x0010 | 0x0040, false, pid);
            if (process == IntPtr.Zero)
            {
                Log.Info("hang dump: cannot open game process (error " + Marshal.GetLastWin32Error() + ")");
                return null;
            }
            try
            {
                var extra = Wow64StackRanges(process, pid);
                var next = 0;
                // Only memory callbacks get extra ranges; each call hands out the next range, and
                // returning false once the list is used up ends the sequence.
                HangNative.MiniDumpCallback extraCallback = (_, input, output) =>
                {
                    // MemoryCallback
                    if (Marshal.ReadInt32(input, 12) != 5) return true;
                    if (next >= extra.Count) return false;
                    (ulong rangeStart, uint rangeLength) = extra[next++];
                    Marshal.WriteInt64(output, 0, unchecked((long)rangeStart));
                    Marshal.WriteInt32(output, 8, unchecked((int)rangeLength));
                    return true;
                };
                var callbackInfo = new HangNative.MINIDUMP_CALLBACK_INFORMATION
                {
                    CallbackRoutine = Marshal.GetFunctionPointerForDelegate(extraCallback),
                    CallbackParam = IntPtr.Zero
                };
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                var callbackPtr = Marshal.AllocHGlobal(Marshal.SizeOf(callbackInfo));
                bool ok;
                int code;
                try
                {
                    Marshal.StructureToPtr(callbackInfo, callbackPtr, false);
                    // MiniDumpWithThreadInfo | MiniDumpWithIndirectlyReferencedMemory
                    // | MiniDumpWithUnloadedModules | MiniDumpWithHandleData
                    ok = HangNative.MiniDumpWriteDump(process, (uint)pid, file.SafeFileHandle.DangerousGetHandle(),
                        0x1000 | 0x0040 | 0x0020 | 0x0004,
                        IntPtr.Zero, IntPtr.Zero, callbackPtr);
                    // Read the error right after the call, before other calls can overwrite it.
                    code = ok ? 0 : Marshal.GetLastWin32Error();
                }
                finally
                {
                    Marshal.FreeHGlobal(callbackPtr);
                    // Keeps the delegate reachable until the native call has finished using its
                    // function pointer.
                    GC.KeepAlive(extraCallback);
                }
                if (!ok)
                {
                    // The stream holds the file with FileShare.None, so it is closed before the
                    // partial dump is deleted.
                    file.Close();
                    File.Delete(path);
                    Log.Info("hang dump failed (error " + code + ")");
                    return null;
                }
            }
            finally
            {
                HangNative.CloseHandle(process);
            }

            // Newest names sort first, so Skip keeps the newest KeepDumps files. A file that is
            // still locked is left for a later pass.
            foreach (var old in new DirectoryInfo(DumpFolder).GetFiles("tgame-hang-*.dmp")
                         .OrderByDescending(f => f.Name).Skip(KeepDumps))
            {
                try { old.Delete(); } catch (IOException) { }
            }
            Log.Info($"hang dump saved: {path} ({new FileInfo(path).Length / 1024} KB)");
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("hang dump failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// For a WOW64 process, collects each thread's 32-bit TEB (the 64-bit TEB plus 0x2000) and
    /// its 32-bit stack, read from the TEB's StackBase/StackLimit and capped at 1 MiB, as extra
    /// memory ranges for the dump. Returns no ranges for a native process.
    /// </summary>
    private static List<(ulong Start, uint Length)> Wow64StackRanges(IntPtr process, int pid)
    {
        var ranges = new List<(ulong, uint)>();
        if (!HangNative.IsWow64Process(process, out var underWow64) || !underWow64) return ranges;
        System.Diagnostics.ProcessThreadCollection threads;
        try { threads = Process.GetProcessById(pid).Threads; }
        catch (Exception) { return ranges; }
        var buffer = new byte[8];
        foreach (System.Diagnostics.ProcessThread thread in threads)
        {
            // THREAD_QUERY_INFORMATION
            var handle = HangNative.OpenThread(0x0040, false, thread.Id);
            if (handle == IntPtr.Zero) continue;
            try
            {
                var info = default(HangNative.THREAD_BASIC_INFORMATION);
                // ThreadBasicInformation
                if (HangNative.NtQueryInformationThread(handle, 0,
                        ref info, Marshal.SizeOf(info), IntPtr.Zero) != 0 ||
                    info.TebBaseAddress == IntPtr.Zero) continue;
                var legacyTeb = unchecked((ulong)info.TebBaseAddress) + 0x2000;
                ranges.Add((legacyTeb, 0x1000));
                // Reads StackBase and StackLimit as two 32-bit values; on failure the TEB range is
                // still kept.
                if (!HangNative.ReadProcessMemory(process, (IntPtr)(legacyTeb + 4), buffer,
                    8, out _)) continue;
                var start = BitConverter.ToUInt32(buffer, 0);
                var end = BitConverter.ToUInt32(buffer, 4);
                // The stack grows downward, so a base not above the limit is treated as unreadable
                // and skipped.
                if (start <= end) continue;
                // Keeps the part nearest the base. For example, base 0x00600000 and limit
                // 0x00300000 give 0x300000 bytes, capped to 0x100000, so the range is 0x00500000
                // to 0x00600000.
                var length = Math.Min(start - end, 0x100000u);
                ranges.Add((start - length, length));
            }
            finally
            {
                HangNative.CloseHandle(handle);
            }
        }
        return ranges;
    }

    /// <summary>The newest dump on disk, for the next run's crash upload.</summary>
    public static FileInfo? Newest()
    {
        // Returns null when no dump has ever been written.
        if (!Directory.Exists(DumpFolder)) return null;
        return new DirectoryInfo(DumpFolder).GetFiles("tgame-hang-*.dmp")
            .OrderByDescending(f => f.Name).FirstOrDefault();
    }
}
