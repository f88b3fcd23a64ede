/*
 * Workspace locations: NotSpecific is 0, RamDisk is 1, VirtualDisk is 2.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum WorkspaceLocationType {
        NotSpecific = 0,
        RamDisk,
        VirtualDisk
    };
}
