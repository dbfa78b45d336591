namespace CoreAffinity;

/// <summary>
/// One CPU set as placement reads it. IsPrimary marks a performance core.
/// </summary>
internal sealed record ThreadStatusFlags(
    uint CpuSetId,
    ushort Group,
    byte LogicalIndex,
    byte CoreIndex,
    byte EfficiencyClass,
    bool Parked,
    bool Allocated,
    bool AllocatedToTargetProcess,
    bool RealTime,
    bool IsPrimary);
