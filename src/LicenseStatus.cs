/*
 * License states: -1 means not yet run, 0 and 1 are activated, 10 to 12 are errors, and 100 is the
 * network case.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive {
    public enum LicenseStatus {
        Unexecuted = -1,
        ActivatedStandard = 0,
        ActivatedEnterprise,
        ErrorExpireDate = 10,
        ErrorUnassigned,
        ErrorServer,
        NetworkNotAvailable = 100
    }
}
