namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// The ephemeral drive (RAM or virtual disk) that holds workspaces when one is configured.
    /// </summary>
    public static class EphemeralDrive
    {
        /// <summary>
        /// The drive's root from the installed configuration, or null when none is set.
        /// </summary>
        public static string DriveLetter { get { return Env.Config("EphemeralDrive", null); } }
    }
}
