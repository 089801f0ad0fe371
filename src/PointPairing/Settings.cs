namespace PointPairing
{
    /// <summary>
    /// The upgrade tier this installation runs at; the parameter prompts of higher tiers stay
    /// closed below it.
    /// </summary>
    public static class Settings
    {
        public enum UpgradeClasses
        {
            Basic,
            LOD100,
            Experimental
        }

        /// <summary>
        /// Nothing in this program raises the tier.
        /// </summary>
        public static UpgradeClasses CurrentClass { get; } = UpgradeClasses.Basic;

        public static bool IsAtLeast(UpgradeClasses upgradeClass)
        {
            return CurrentClass >= upgradeClass;
        }
    }

    /// <summary>
    /// Text lookup for the parameter prompts; no translations ship, so the key stands for itself.
    /// </summary>
    public static class LocalizationService
    {
        public static string Tr(string key)
        {
            return key;
        }
    }
}
