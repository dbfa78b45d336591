using System.Collections.Generic;

namespace CoreAffinity;

/// <summary>
/// The cores a placement may use: the primary core, every usable core in ascending
/// order, and each core's CPU set.
/// </summary>
internal sealed class CoreSnapshot
{
    private readonly int primaryCore;
    private readonly IReadOnlyList<int> coreIds;
    private readonly IReadOnlyDictionary<int, ThreadStatusFlags> coreMap;

    public CoreSnapshot(int primaryCore, IReadOnlyList<int> coreIds, IReadOnlyDictionary<int, ThreadStatusFlags> coreMap)
    {
        this.primaryCore = primaryCore;
        this.coreIds = coreIds;
        this.coreMap = coreMap;
    }

    public int GetPrimaryCore() => primaryCore;

    public IReadOnlyList<int> GetCoreIds() => coreIds;

    public IReadOnlyDictionary<int, ThreadStatusFlags> GetCoreMap() => coreMap;
}
