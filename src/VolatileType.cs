/*
 * Two volatility kinds: NonVolatile is zero and Volatile is one.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum VolatileType {
        NonVolatile = 0,
        Volatile
    };
}
