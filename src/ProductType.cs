/*
 * Product kinds: Unknown is zero, then PassageDrive is 1 and ZeroDataDrive is 2.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum ProductType {
        Unknown = 0,
        PassageDrive,
        ZeroDataDrive
    };
}
