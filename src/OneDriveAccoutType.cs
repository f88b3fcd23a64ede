/*
 * Two account kinds with explicit values: Personal is zero and Business is one.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum OneDriveAccoutType {
        Personal = 0,
        Business = 1,
    }
}
