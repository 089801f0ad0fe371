namespace Proc_Data
{
    /// <summary>
    /// Status of a point in the analysis: included in the fit, removed by a filter or the user,
    /// forced into the fit, or one of the states the tool window shows.
    /// </summary>
    public enum PointStatus
    {
        Included,
        Removed,
        Forced,
        Auto,
        Discard,
        Initial,
        Measured,
        Rejected
    }
}
