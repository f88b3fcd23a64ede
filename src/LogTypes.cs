/*
 * Five log entry kinds, from Enter at zero through Exit at four.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum LogTypes {
        Enter = 0,
        Error,
        Information,
        Exception,
        Exit
    };
}
