using FWPFramework.Interface;
using FWPFramework.InterProcess;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    /// <summary>
    /// Access to the redirect filter driver's control for one application.
    /// </summary>
    public static class FWPFUtil
    {
        /// <summary>
        /// Shared by the whole process so that settings transactions never overlap.
        /// </summary>
        public static readonly object Lockfwpfctrl = new object();

        /// <summary>
        /// Opens the filter's control for the app and begins a transaction on it. The caller
        /// commits or aborts the transaction and closes the control.
        /// </summary>
        public static (FWPFControl, IDatalessCtrl, int) GetDatalessTransatcion(uint appId)
        {
            var control = new FWPFControl();
            control.Open(appId);
            var datalessCtrl = control.GetDatalessCtrl();
            int transactionId = datalessCtrl.TransactionBegin();
            return (control, datalessCtrl, transactionId);
        }
    }
}
