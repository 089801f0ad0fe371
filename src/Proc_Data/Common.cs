namespace Proc_Data
{
    /// <summary>
    /// Switches shared by the whole plug-in.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Turns on the detailed match-candidate and duplicate-mapping logs of the triangle-chain
        /// model; off by default.
        /// </summary>
        public const bool ENABLE_DETAILED_LOGGING = false;
    }
}
