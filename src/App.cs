namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Application-wide state: the display language chosen by the calling program and the
    /// installed workspace type.
    /// </summary>
    public static class App
    {
        public static Language Lang { get; set; }
        public static WorkspaceType WorkspaceType { get { return (WorkspaceType)Env.ConfigDWord("WorkspaceType"); } }
    }
}
