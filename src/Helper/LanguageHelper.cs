/*
 * Turns two-letter ISO language codes into display names. It looks first in the application
 * resources under "idsLNG_" plus the upper-cased code, and falls back to the .NET neutral culture
 * list. The static constructor resolves the installed system UI language and the current user UI
 * language once, so later culture changes aren't reflected in either property.
 */
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Disc2Device.Helper
{
    internal class LanguageHelper
    {
        public static string SystemLanguage { get; private set; }
        public static string UserLanguage { get; private set; }

        static LanguageHelper()
        {
            SystemLanguage = LanguageFromTwoLetterCode(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName);
            UserLanguage = LanguageFromTwoLetterCode(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        }

        public static string LanguageFromTwoLetterCode(string code)
        {
            string result;
            string resourceKey = @"idsLNG_" + code.ToUpper();

            try
            {
                // A missing key throws ResourceReferenceKeyNotFoundException, and a resource that
                // isn't a string fails the cast. Both cases fall back to the culture lookup, while
                // any other exception propagates.
                result = (string)System.Windows.Application.Current.FindResource(resourceKey);
            }
            catch (System.InvalidCastException)
            {
                result = LanguageFromSystemCulture(code);
            }
            catch (ResourceReferenceKeyNotFoundException)
            {
                result = LanguageFromSystemCulture(code);
            }
            
            return result;
        }

        private static string LanguageFromSystemCulture(string code)
        {
            string langName;
            try
            {
                CultureInfo langInfo = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(o => string.Equals(o.TwoLetterISOLanguageName, code, System.StringComparison.CurrentCultureIgnoreCase));
                // The code is matched against neutral cultures ignoring case. A code that matches
                // none is returned unchanged as its own name.
                langName = langInfo != null ? langInfo.DisplayName : code;
            }
            catch (System.InvalidOperationException)
            {
                langName = (string)System.Windows.Application.Current.FindResource("idsUnknown");
            }

            return langName;
        }
    }
}
