using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PrideBex.Launcher.Core;

/// <summary>
/// A program started inside a Windows job object, so it and everything it starts end together
/// when the job is closed. Processes started outside the job (the login program can start the game
/// itself) are followed through their executable paths.
/// </summary>
public sealed class JobProcess : IDisposable
{
    private const int KillOnJobClose = 0x2000;
    private IntPtr job;
    private readonly Process root;
    private readonly ISet<string> tracked;

    /// <summary>No shell: a program that needs elevation fails with Win32 error 740.</summary>
    public JobProcess(string exe, string[] args, string? workingDirectory, ISet<string>? tracked = null)
    {
        this.tracked = tracked ?? new HashSet<string>();
        job = CreateJobObject(IntPtr.Zero, null);
        var limits = new ExtendedLimits { LimitFlags = KillOnJobClose };
        SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf(limits));   // JobObjectExtendedLimitInformation
        try
        {
            root = Process.Start(new ProcessStartInfo(exe, args)
                { UseShellExecute = false, WorkingDirectory = workingDirectory ?? "" })!;
        }
        catch (Exception)
        {
            CloseHandle(job);
            throw;
        }
        AssignProcessToJobObject(job, root.Handle);
    }

    /// <summary>The job's running processes and the running processes of the tracked executables.</summary>
    public List<int> ProcessIds()
    {
        var ids = new HashSet<int>();
        if (job != IntPtr.Zero)
        {
            // JOBOBJECT_BASIC_PROCESS_ID_LIST: two DWORD counts, then one ULONG_PTR per process.
            var size = 8 + 256 * IntPtr.Size;
            var list = Marshal.AllocHGlobal(size);
            try
            {
                if (QueryInformationJobObject(job, 3, list, size, IntPtr.Zero))   // JobObjectBasicProcessIdList
                    for (var i = 0; i < Marshal.ReadInt32(list, 4); i++)
                        ids.Add((int)Marshal.ReadIntPtr(list, 8 + i * IntPtr.Size));
            }
            finally { Marshal.FreeHGlobal(list); }
        }
        foreach (var exe in tracked)
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
                using (p)
                    try { if (!p.HasExited && tracked.Contains(p.MainModule!.FileName)) ids.Add(p.Id); }
                    catch (Exception) { }   // exited meanwhile, or not ours to inspect
        return ids.ToList();
    }

    public bool Alive => ProcessIds().Count > 0;

    /// <summary>The started process's exit code, or null when it still runs after the timeout.</summary>
    public async Task<int?> WaitRootExitAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            await root.WaitForExitAsync(limit.Token);
            return root.ExitCode;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>Ends every process of the job and the tracked ones, and closes the job.</summary>
    public void Dispose()
    {
        if (job != IntPtr.Zero)
        {
            TerminateJobObject(job, 1);
            CloseHandle(job);
            job = IntPtr.Zero;
        }
        foreach (var id in ProcessIds())
            try { using var p = Process.GetProcessById(id); p.Kill(); }
            catch (Exception) { }
        root.Dispose();
    }

    /// <summary>JOBOBJECT_EXTENDED_LIMIT_INFORMATION.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ExtendedLimits
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
        public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public UIntPtr Affinity;
        public uint PriorityClass, SchedulingClass;
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
        public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateJobObject(IntPtr attributes, string? name);

    [DllImport("kernel32.dll")]
    private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, int length);

    [DllImport("kernel32.dll")]
    private static extern bool QueryInformationJobObject(IntPtr job, int infoClass, IntPtr info, int length, IntPtr returned);

    [DllImport("kernel32.dll")]
    private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

    [DllImport("kernel32.dll")]
    private static extern bool TerminateJobObject(IntPtr job, uint exitCode);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
