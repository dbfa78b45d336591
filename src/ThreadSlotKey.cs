namespace CoreAffinity;

/// <summary>
/// The raw fields of one SYSTEM_CPU_SET_INFORMATION entry: Bits is the CPU set id, Code the
/// processor group, Level the logical processor index, Priority the core index, Retries the
/// efficiency class and Stage the flag byte (parked, allocated, allocated to the target process,
/// real time).
/// </summary>
internal readonly record struct ThreadSlotKey(uint Bits, ushort Code, byte Level, byte Priority, byte Retries, byte Stage);
