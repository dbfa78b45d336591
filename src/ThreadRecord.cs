namespace CoreAffinity;

/// <summary>
/// A thread and its load: the CPU milliseconds it used over one sampling interval, or 0 when it
/// was found by its CPU sets rather than sampled.
/// </summary>
internal sealed record ThreadRecord(int ThreadId, double Load);
