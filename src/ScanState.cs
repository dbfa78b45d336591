using System;

namespace CoreAffinity;

/// <summary>
/// Stage of the managed split of one process, kept across GetAffinityReport calls.
/// </summary>
internal sealed class ScanState
{
    /// <summary>
    /// Message for the next report, handed out once.
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Id of the main thread, 0 while it is not found.
    /// </summary>
    public int MainThreadId { get; set; }

    /// <summary>
    /// The main thread is pinned.
    /// </summary>
    public bool MainThreadPinned { get; set; }

    /// <summary>
    /// The split is made.
    /// </summary>
    public bool SplitDone { get; set; }

    /// <summary>
    /// The lock message was reported.
    /// </summary>
    public bool LockReported { get; set; }

    /// <summary>
    /// When the process was first seen in the foreground.
    /// </summary>
    public DateTime? ForegroundSeenAt { get; set; }
}
