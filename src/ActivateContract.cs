/*
 * Activation result codes: zero is success, and network unavailability is set apart at 100.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public enum ActivateContract
    {
        ActivateSuccess = 0,
        ActivateErrorUnassigned = 1,

        NetworkNotAvailable = 100
    };
}
