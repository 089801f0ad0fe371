/// <summary>
/// Switches read by the vote accumulator.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// While true, votes are counted and weak or conflicting mappings are suppressed when they are
    /// filtered; while false, every vote is dropped.
    /// </summary>
    public static bool EnableIntelligentSuppression { get; set; } = true;
}
