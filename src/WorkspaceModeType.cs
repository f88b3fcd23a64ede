/*
 * Two workspace modes: ManualMode is zero and AutomaticMode is one.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum WorkspaceModeType {
        ManualMode = 0,
        AutomaticMode
    };
}
