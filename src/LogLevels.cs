/*
 * Four ordered log levels, from None at zero up to DeepDebug at three.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum LogLevels {
        None = 0,
        Normal,
        Debug,
        DeepDebug
    };
}
