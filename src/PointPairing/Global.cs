namespace PointPairing
{
    /// <summary>
    /// Process-wide switches.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// True in a debug build, where the correlation markers are drawn.
        /// </summary>
#if DEBUG
        public static bool DebugMode => true;
#else
        public static bool DebugMode => false;
#endif
    }
}
