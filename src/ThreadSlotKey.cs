namespace CoreAffinity;

/// <summary>
/// The raw fields of one SYSTEM_CPU_SET_INFORMATION entry; Flags is the flag byte (parked,
/// allocated, allocated to the target process, real time).
/// </summary>
internal readonly record struct ThreadSlotKey(uint CpuSetId, ushort Group, byte LogicalIndex, byte CoreIndex, byte EfficiencyClass, byte Flags);
