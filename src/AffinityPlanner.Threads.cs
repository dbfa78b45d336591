using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace CoreAffinity;

public sealed partial class AffinityPlanner
{
    /// <summary>
    /// The thread's description, or null when it has none or cannot be read.
    /// </summary>
    private static string? ReadThreadDescription(int threadId)
    {
        // 0x800 is THREAD_QUERY_LIMITED_INFORMATION.
        var handle = OpenThread(0x800, false, (uint)threadId);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            if (GetThreadDescription(handle, out var description) < 0)
            {
                return null;
            }

            try
            {
                var text = Marshal.PtrToStringUni(description);
                return string.IsNullOrEmpty(text) ? null : text;
            }
            finally
            {
                LocalFree(description);
            }
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Thread id by description. When two threads share a description, the first keeps it.
    /// </summary>
    private static Dictionary<string, int> ThreadNameMap(Process process)
    {
        var threadIds = new Dictionary<string, int>();
        foreach (var threadId in GetThreadIds(process))
        {
            if (ReadThreadDescription(threadId) is { } name)
            {
                threadIds.TryAdd(name, threadId);
            }
        }

        return threadIds;
    }

    /// <summary>
    /// The id of the thread with this description, or 0. The thread must still belong to the
    /// process, as the map may be older than its thread list.
    /// </summary>
    private static int FindThreadForName(Dictionary<string, int> threadIds, string name, Process process, out bool found)
    {
        found = threadIds.TryGetValue(name, out var threadId) && GetThreadIds(process).Contains(threadId);
        return found ? threadId : 0;
    }

    /// <summary>
    /// The id of the earliest-started thread, or 0 when no start time can be read.
    /// </summary>
    private static int FindEarliestThread(Process process)
    {
        process.Refresh();
        var earliestStart = long.MaxValue;
        var earliestThreadId = 0;
        foreach (ProcessThread thread in process.Threads)
        {
            using (thread)
            {
                try
                {
                    if (thread.StartTime.Ticks < earliestStart)
                    {
                        earliestStart = thread.StartTime.Ticks;
                        earliestThreadId = thread.Id;
                    }
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            }
        }

        return earliestThreadId;
    }

    private static bool IsForegroundProcess(int processId)
    {
        var window = GetForegroundWindow();
        return window != IntPtr.Zero && GetWindowThreadProcessId(window, out var ownerId) != 0 && ownerId == (uint)processId;
    }

    private static int[] GetThreadIds(Process process)
    {
        process.Refresh();
        return process.Threads.Cast<ProcessThread>().Select(thread => thread.Id).ToArray();
    }

    /// <summary>
    /// Total CPU milliseconds by thread id. Threads that exit or cannot be read are left out.
    /// </summary>
    private static Dictionary<int, double> SnapshotThreadTimes(Process process)
    {
        process.Refresh();
        var times = new Dictionary<int, double>();
        foreach (ProcessThread thread in process.Threads)
        {
            using (thread)
            {
                try
                {
                    times[thread.Id] = thread.TotalProcessorTime.TotalMilliseconds;
                }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            }
        }

        return times;
    }

    /// <summary>
    /// The same window FindEligibleThreads samples over.
    /// </summary>
    private static int SampleIntervalMs() => 600;

    /// <summary>
    /// The threads that used the most CPU time over one sampling interval, busiest first. Threads
    /// that used none are left out.
    /// </summary>
    private static ThreadRecord[] PickTopThreads(Process process, int count)
    {
        var delta = new CoreLoadDelta { BaselineLoads = SnapshotThreadTimes(process) };
        Thread.Sleep(SampleIntervalMs());
        return SnapshotThreadTimes(process)
            .Select(delta.ComputeDelta)
            .Where(DelegateCache.Instance.DescribeItem)
            .OrderByDescending(DelegateCache.Instance.DescribeItemShort)
            .Take(count)
            .Select(DelegateCache.Instance.GetItemCoreId)
            .ToArray();
    }

    private static ThreadRecord? PickBusiestThread(Process process)
    {
        return PickTopThreads(process, 1).FirstOrDefault();
    }

    /// <summary>
    /// UTC start ticks, or 0 when the start time cannot be read.
    /// </summary>
    private static long GetStartTicks(Process process)
    {
        try
        {
            return process.StartTime.ToUniversalTime().Ticks;
        }
        catch
        {
            return 0;
        }
    }
}
