using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CoreAffinity;

internal static class CoreTopology
{
    [DllImport("kernel32.dll", EntryPoint = "GetLogicalProcessorInformationEx", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref int returnedLength);

    /// <summary>
    /// Reads one entry per physical core of group 0 (RelationProcessorCore). Returns null when the
    /// call fails or finds no core.
    /// </summary>
    public static CoreGroupCatalog? Load()
    {
        try
        {
            var length = 0;
            // The sizing call fails with 122 (ERROR_INSUFFICIENT_BUFFER) and reports the length.
            if ((!GetLogicalProcessorInformationEx(0, IntPtr.Zero, ref length) && Marshal.GetLastWin32Error() != 122) || length <= 0)
            {
                return null;
            }

            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetLogicalProcessorInformationEx(0, buffer, ref length))
                {
                    return null;
                }

                var cores = new List<(byte EfficiencyClass, List<int> ThreadIds)>();
                // Each entry: relationship at 0, size at 4, then PROCESSOR_RELATIONSHIP with the
                // efficiency class at 9 and the first GROUP_AFFINITY at 32 (a 64-bit mask, then
                // the group at 40).
                var offset = 0;
                while (offset + 42 <= length)
                {
                    var size = Marshal.ReadInt32(buffer, offset + 4);
                    if (size <= 0 || offset + size > length)
                    {
                        break;
                    }

                    var mask = (ulong)Marshal.ReadInt64(buffer, offset + 32);
                    if (Marshal.ReadInt16(buffer, offset + 40) == 0)
                    {
                        cores.Add((Marshal.ReadByte(buffer, offset + 9), Enumerable.Range(0, 64).Where(bit => (mask & (1UL << bit)) != 0).ToList()));
                    }

                    offset += size;
                }

                if (cores.Count == 0)
                {
                    return null;
                }

                var highestClass = cores.Max(core => core.EfficiencyClass);
                return new CoreGroupCatalog(cores.Select(core => new BoostSettings(core.EfficiencyClass, core.EfficiencyClass < highestClass, core.ThreadIds)).ToList());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
    }
}
