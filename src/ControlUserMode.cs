/*
 * Two user modes: AdminMode is zero and NormalMode follows as one.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public enum ControlUserMode {
        AdminMode = 0,
        NormalMode
    };
}
