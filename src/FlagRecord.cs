namespace CoreAffinity;

/// <summary>
/// Options of one staged placement. IsHidden takes the render pair from the rule's RenderCoreId
/// instead of choosing it; IsEnabled pins only the main and render threads and clears the process
/// CPU sets instead of moving every other thread to the pool. Label names the state file.
/// </summary>
internal sealed record FlagRecord(bool IsHidden, bool IsEnabled, string Label);
