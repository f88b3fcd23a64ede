/*
 * Tests whether a version lies within optional inclusive bounds, where a null bound leaves that
 * side open. Both Compare overloads start from true, so an input or a bound string that fails to
 * parse ends up accepting every version.
 */
using System;
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public class VersionRange
    {
        public System.Version UpperLimit;
        public System.Version LowerLimit;
        public VersionRange(string lower, string upper)
        {
            try
            {
                LowerLimit = String.IsNullOrWhiteSpace(lower) ? null : new System.Version(lower);
                UpperLimit = String.IsNullOrWhiteSpace(upper) ? null : new System.Version(upper);
            }
            catch(Exception)
            {
                // If either string fails to parse, both limits are dropped, not only the bad one,
                // so the range becomes fully open.
                LowerLimit = null;
                UpperLimit = null;
            }
        }
        public VersionRange(System.Version lower, System.Version upper)
        {
            LowerLimit = lower;
            UpperLimit = upper;
        }
        public bool Compare(string version)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", "Compare");
            bool result = true;
            try
            {
                // Unparsable text throws here; the exception is logged and result stays true.
                System.Version versionObj = new System.Version(version);
                result = Compare(versionObj);
            }
            catch (Exception ex)
            {
                Log.WriteException(ex.HResult, ex, "Compare");
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", "Compare");
            return result;
        }
        /// <summary>
        /// For example, with limits 1.2 and 2.0, 1.5 and 2.0 pass, while 1.1 and 2.0.1 fail,
        /// because 2.0.1 sorts above 2.0.
        /// </summary>
        public bool Compare(System.Version version)
        {
            Log.Write(LogLevels.DeepDebug, LogTypes.Enter, 0, "", "Compare");
            bool result = true;
            if(LowerLimit != null)
            {
                if(version < LowerLimit)
                {
                    result = false;
                }
            }
            if(UpperLimit != null)
            {
                // Equality with a limit passes, because only strictly-below and strictly-above
                // comparisons fail.
                if(UpperLimit < version)
                {
                    result = false;
                }
            }
            Log.Write(LogLevels.DeepDebug, LogTypes.Exit, 0, "", "Compare");
            return result;
        }
    }
}
