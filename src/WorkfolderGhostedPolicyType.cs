/*
 * Two policy values: Disabled is 0 and Enabled is 3, not 1.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum WorkfolderGhostedPolicyType {
        Disabled = 0,
        Enabled = 3
    }
}
