namespace CoreAffinity;

/// <summary>
/// Auto-mode state of one process. ApplyPriority reads Index as the preferred thread id.
/// </summary>
internal sealed class SamplingState
{
    public int Index { get; set; }
}
