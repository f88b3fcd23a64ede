namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class PSGDUserdataMain
    {
        /// <summary>
        /// One file or folder that the user-data migration could not handle.
        /// </summary>
        public class MigrateErrorItem
        {
            public bool IsDirectory { get; set; }
            public string FullName { get; set; }
            public string Reason { get; set; }
        }
    }
}
