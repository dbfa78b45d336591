/*
 * Declares the Win32 and native entry points that AffinityPlanner uses to open threads and
 * processes, read and set thread priority, ideal processor, affinity mask and CPU sets, set power
 * throttling, adjust token privileges and find the foreground window's process. The private
 * structs mirror the native layouts these calls read or write, so their field order and packing
 * must not change. Handles from OpenThread, OpenProcess and OpenProcessToken must be released with
 * CloseHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace CoreAffinity;

public sealed partial class AffinityPlanner
{
    [DllImport("kernel32.dll", EntryPoint = "OpenThread", SetLastError = true)]
    private static extern IntPtr OpenThread(int desiredAccess, bool inheritHandle, uint threadId);

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Returns a pseudo-handle for the calling process, which needs no CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", SetLastError = true)]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", EntryPoint = "GetThreadPriority", SetLastError = true)]
    private static extern int GetThreadPriority(IntPtr thread);

    [DllImport("kernel32.dll", EntryPoint = "SetThreadPriority", SetLastError = true)]
    private static extern bool SetThreadPriority(IntPtr thread, int priority);

    /// <summary>
    /// Returns the previous ideal processor, or uint.MaxValue on failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetThreadIdealProcessor", SetLastError = true)]
    private static extern uint SetThreadIdealProcessor(IntPtr thread, uint idealProcessor);

    [DllImport("kernel32.dll", EntryPoint = "GetThreadIdealProcessorEx", SetLastError = true)]
    private static extern bool GetThreadIdealProcessorEx(IntPtr thread, out ProcessorNumber idealProcessor);

    /// <summary>
    /// Returns the previous affinity mask, or IntPtr.Zero on failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetThreadAffinityMask", SetLastError = true)]
    private static extern IntPtr SetThreadAffinityMask(IntPtr thread, IntPtr affinityMask);

    [DllImport("kernel32.dll", EntryPoint = "SetThreadSelectedCpuSets", SetLastError = true)]
    private static extern bool SetThreadSelectedCpuSets(IntPtr thread, uint[] cpuSetIds, uint cpuSetIdCount);

    /// <summary>
    /// The IntPtr overload takes a raw pointer, such as IntPtr.Zero with a count of zero, where the
    /// array overload needs a managed array.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetThreadSelectedCpuSets", SetLastError = true)]
    private static extern bool SetThreadSelectedCpuSets(IntPtr thread, IntPtr cpuSetIds, uint cpuSetIdCount);

    /// <summary>
    /// The nullable array allows a size probe: pass null and a count of zero to read the needed
    /// count from requiredIdCount, then call again with an array of that size.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetThreadSelectedCpuSets", SetLastError = true)]
    private static extern bool GetThreadSelectedCpuSets(IntPtr thread, uint[]? cpuSetIds, uint cpuSetIdCount, out uint requiredIdCount);

    [DllImport("kernel32.dll", EntryPoint = "SetProcessDefaultCpuSets", SetLastError = true)]
    private static extern bool SetProcessDefaultCpuSets(IntPtr process, uint[] cpuSetIds, uint cpuSetIdCount);

    [DllImport("kernel32.dll", EntryPoint = "SetProcessDefaultCpuSets", SetLastError = true)]
    private static extern bool SetProcessDefaultCpuSets(IntPtr process, IntPtr cpuSetIds, uint cpuSetIdCount);

    [DllImport("kernel32.dll", EntryPoint = "GetProcessDefaultCpuSets", SetLastError = true)]
    private static extern bool GetProcessDefaultCpuSets(IntPtr process, uint[]? cpuSetIds, uint cpuSetIdCount, out uint requiredIdCount);

    /// <summary>
    /// The information buffer is raw memory; a first call with a too-small buffer reports the
    /// needed size in returnedLength.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetSystemCpuSetInformation", SetLastError = true)]
    private static extern bool GetSystemCpuSetInformation(IntPtr information, int bufferLength, out int returnedLength, IntPtr process, uint flags);

    /// <summary>
    /// groupCount goes in as the array's capacity and comes back as the number of groups written or
    /// needed.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetProcessGroupAffinity", SetLastError = true)]
    private static extern bool GetProcessGroupAffinity(IntPtr process, ref ushort groupCount, ushort[]? groupArray);

    [DllImport("kernel32.dll", EntryPoint = "SetProcessInformation", SetLastError = true)]
    private static extern bool SetProcessInformation(IntPtr process, int informationClass, ref PowerThrottlingState information, uint size);

    [DllImport("kernel32.dll", EntryPoint = "SetThreadInformation", SetLastError = true)]
    private static extern bool SetThreadInformation(IntPtr thread, int informationClass, ref ThreadThrottlingState information, uint size);

    /// <summary>
    /// Returns an HRESULT rather than a BOOL; on success the description string must be released
    /// with LocalFree.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetThreadDescription", SetLastError = true)]
    private static extern int GetThreadDescription(IntPtr thread, out IntPtr description);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr memory);

    /// <summary>
    /// Returns an NTSTATUS instead of setting the last error, so SetLastError is not set;
    /// information is one 4-byte value, so length is 4.
    /// </summary>
    [DllImport("ntdll.dll", EntryPoint = "NtSetInformationThread")]
    private static extern int NtSetInformationThread(IntPtr thread, int informationClass, ref uint information, int length);

    [DllImport("ntdll.dll", EntryPoint = "NtQueryInformationThread")]
    private static extern int NtQueryInformationThread(IntPtr thread, int informationClass, ref uint information, int length, IntPtr returnLength);

    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

    /// <summary>
    /// A null systemName looks the privilege up on the local system.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    /// <summary>
    /// Can return true without enabling the privilege; the last error then reports
    /// ERROR_NOT_ALL_ASSIGNED.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAllPrivileges, ref TokenPrivileges newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Returns the id of the thread that created the window and writes the owning process id to
    /// processId.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    /// <summary>
    /// TOKEN_PRIVILEGES with room for one entry. Pack 4 keeps the LUID at offset 4, as Windows lays
    /// it out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public LuidAndAttributes Privileges;
    }

    /// <summary>
    /// With Pack 4 this struct is 12 bytes, Luid at 0 and Attributes at 8; default packing would
    /// pad it to 16 and put it at offset 8 in TokenPrivileges, making that 24 bytes instead of 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct LuidAndAttributes
    {
        public long Luid;
        public uint Attributes;
    }

    /// <summary>
    /// PROCESS_POWER_THROTTLING_STATE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState
    {
        /// <summary>
        /// ControlMask picks which throttling policies the call controls and StateMask gives their
        /// values; the whole struct is 12 bytes, the size passed to SetProcessInformation.
        /// </summary>
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    /// <summary>
    /// THREAD_POWER_THROTTLING_STATE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ThreadThrottlingState
    {
        /// <summary>
        /// Same layout as the process form: 12 bytes, passed with its size to SetThreadInformation.
        /// </summary>
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessorNumber
    {
        /// <summary>
        /// Four bytes in all, matching PROCESSOR_NUMBER; Number is the processor index inside
        /// Group.
        /// </summary>
        public ushort Group;
        public byte Number;
        public byte Reserved;
    }
}
