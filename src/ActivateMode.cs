/*
 * Five activation states, numbered 0 to 4 in declared order, starting at Perpetual.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public enum ActivateMode {
        Perpetual = 0,
        Active,
        Activation,
        Inactive,
        Deactivation
    }
}
