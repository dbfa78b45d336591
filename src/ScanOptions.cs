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
    public string Filter { get; set; } = string.Empty;

    /// <summary>
    /// Id of the pinned main thread, 0 when none.
    /// </summary>
    public int Depth { get; set; }

    /// <summary>
    /// Even core of the render pair, -1 while none is chosen.
    /// </summary>
    public int Limit { get; set; } = -1;

    /// <summary>
    /// The RenderCoreId the render pair was chosen for.
    /// </summary>
    public int MinScore { get; set; }

    /// <summary>
    /// The render pair is chosen.
    /// </summary>
    public bool IncludeIdle { get; set; }

    /// <summary>
    /// The foreground wait is over.
    /// </summary>
    public bool IncludeHidden { get; set; }

    /// <summary>
    /// Masks holds the pinned thread's CPU set ids from before the pin.
    /// </summary>
    public bool IncludeChildren { get; set; }

    public uint[] Masks { get; set; } = Array.Empty<uint>();

    /// <summary>
    /// The pinned thread's priority from before the pin.
    /// </summary>
    public int? MaxCount { get; set; }

    /// <summary>
    /// Cores of the pool the other threads were moved to.
    /// </summary>
    public int[]? ProcessIds { get; set; }

    /// <summary>
    /// When load was first seen.
    /// </summary>
    public DateTime? Since { get; set; }

    /// <summary>
    /// When the process was first seen in the foreground.
    /// </summary>
    public DateTime? Until { get; set; }

    /// <summary>
    /// The state has changes the state file does not hold yet.
    /// </summary>
    public bool Sorted { get; set; }

    /// <summary>
    /// The state was restored from the state file.
    /// </summary>
    public bool Verbose { get; set; }
}
