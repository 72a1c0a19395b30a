/*
 * Queries the application license from App.Current.License for demo state, product name and
 * per-feature limitations. When License is null, each method returns false, 0 or an empty string.
 * IsDemoExpired and HandleLicenseLimitation turn a TimeoutException into a log line and return
 * false. GetLimitation, GetProductName and IsTrailVersion let exceptions through. The four
 * internal checks differ only in the GetLimitation_Flag value they pass.
 */
using Ellemex.License;
using System;

namespace Disc2Device.Helper
{
    public static class LicenseHelper
    {
        public static bool IsDemoExpired()
        {
            try
            {
                IApplicationLicense appLicense = App.Current.License;
                if (appLicense != null)
                {
                    // The starting value is passed by ref to GetApplicationState. Only the value
                    // left after the call is compared, and only _ELLS_Expired gives true.
                    var limitation = EnumLicenseLimitationState._ELLS_Farbic;
                    appLicense.GetApplicationState(App.NeroAppId, EllemexApplicationVariant._NAV_None, ref limitation);
                    return limitation == EnumLicenseLimitationState._ELLS_Expired;
                }
            }
            catch (TimeoutException)
            { SimpleLogger.Instance.WriteLine("Failed to obtain limitation state", true); }
            return false;
        }

        /// <summary>
        /// Returns true only when GetLimitation returns a positive number. A zero or negative
        /// result, a null license or a timeout all give false.
        /// </summary>
        private static bool HandleLicenseLimitation(LicenseLimitationId id, GetLimitation_Flag flag)
        {
            try
            {
                IApplicationLicense appLicense = App.Current.License;
                if (appLicense != null)
                    return appLicense.GetLimitation(id, flag) > 0;
            }
            catch (TimeoutException)
            { SimpleLogger.Instance.WriteLine("Failed to obtain limitation state", true); }
            return false;
        }

        internal static bool CheckLicenseWithoutAdvertising(LicenseLimitationId id)
        {
            return HandleLicenseLimitation(id, GetLimitation_Flag._GLF_ConsumeNothing);
        }

        internal static bool ConsumeLicenseLimitation(LicenseLimitationId id)
        {
            return HandleLicenseLimitation(id, GetLimitation_Flag._GLF_Consume);
        }

        internal static bool AdvertiseButDontConsume(LicenseLimitationId id)
        {
            return HandleLicenseLimitation(id, GetLimitation_Flag._GLF_Advertize);
        }

        internal static bool CheckActivationWithoutAdvertising(LicenseLimitationId id)
        {
            // The two flags are combined with a bitwise OR, so GetLimitation_Flag is used as a
            // flags enum here.
            return HandleLicenseLimitation(id,
                GetLimitation_Flag._GLF_Advertize | GetLimitation_Flag._GLF_ConsumeNothing);
        }

        public static int GetLimitation(LicenseLimitationId id, int flag)
        {
            IApplicationLicense appLicense = App.Current.License;
            if (appLicense != null)
            {
                // The int is cast without any range check, so any value, including a combination
                // of flags, reaches GetLimitation unchanged.
                GetLimitation_Flag getLimitationFlag = (GetLimitation_Flag)flag;
                return appLicense.GetLimitation(id, getLimitationFlag);
            }
            return 0;
        }

        public static string GetProductName()
        {
            IApplicationLicense appLicense = App.Current.License;
            if (appLicense != null)
                return appLicense.GetProductName();
            return string.Empty;
        }

        public static bool IsTrailVersion()
        {
            IApplicationLicense appLicense = App.Current.License;

            if (appLicense != null)
            {
                EnumApplicationState state = appLicense.GetState(System.Globalization.CultureInfo.CurrentCulture);
                // Both the demo state and the near-expired demo state count as a trial. Any other
                // state, or a null license, gives false.
                if (state == EnumApplicationState._EAS_Demo || state == EnumApplicationState._EAS_Demo_Near_Expired)
                    return true;
            }
            return false;
        }
    }
}
