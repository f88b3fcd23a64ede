/*
 * Workspace kinds: OneDrive 0 and Workfolder 1 are explicit, and BoxDrive follows as 2.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum WorkspaceType {
        OneDrive = 0,
        Workfolder = 1,
        BoxDrive
    }
}
