using System;

namespace CoreAffinity;

internal static class CpuTopology
{
    private static readonly Lazy<CoreGroupCatalog?> coreGroups = new Lazy<CoreGroupCatalog?>(CoreTopology.Load);

    public static int LogicalProcessorCount() => Environment.ProcessorCount;

    /// <summary>
    /// Read once; null when Windows cannot describe the cores.
    /// </summary>
    public static CoreGroupCatalog? GetCoreGroups() => coreGroups.Value;
}
