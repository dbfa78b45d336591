using System;

namespace CoreAffinity;

/// <summary>
/// Staged render-pair progress of one process, kept across EvaluateAffinity passes.
/// </summary>
internal sealed class ScanOptions
{
    /// <summary>
    /// Label of the FlagRecord this state was made for.
    /// </summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Id of the pinned main thread, 0 when none.
    /// </summary>
    public int PinnedThreadId { get; set; }

    /// <summary>
    /// Even core of the render pair, -1 while none is chosen.
    /// </summary>
    public int RenderPair { get; set; } = -1;

    /// <summary>
    /// The RenderCoreId the render pair was chosen for.
    /// </summary>
    public int RenderCoreId { get; set; }

    /// <summary>
    /// The render pair is chosen.
    /// </summary>
    public bool PairChosen { get; set; }

    /// <summary>
    /// The foreground wait is over.
    /// </summary>
    public bool ForegroundReached { get; set; }

    /// <summary>
    /// SavedCpuSetIds holds the pinned thread's CPU set ids from before the pin.
    /// </summary>
    public bool HasSavedCpuSets { get; set; }

    public uint[] SavedCpuSetIds { get; set; } = Array.Empty<uint>();

    /// <summary>
    /// The pinned thread's priority from before the pin.
    /// </summary>
    public int? SavedPriority { get; set; }

    /// <summary>
    /// Cores of the pool the other threads were moved to.
    /// </summary>
    public int[]? Pool { get; set; }

    /// <summary>
    /// When load was first seen.
    /// </summary>
    public DateTime? LoadSeenAt { get; set; }

    /// <summary>
    /// When the process was first seen in the foreground.
    /// </summary>
    public DateTime? ForegroundSeenAt { get; set; }

    /// <summary>
    /// The state has changes the state file does not hold yet.
    /// </summary>
    public bool IsUnsaved { get; set; }

    /// <summary>
    /// The state was restored from the state file.
    /// </summary>
    public bool IsRestored { get; set; }
}
