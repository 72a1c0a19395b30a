using System.Windows;

namespace Disc2Device.Helper
{
    public static class StringLoader
    {
        /// <summary>
        /// Gets the string resource with the given key from the application's resources. The key
        /// itself is returned when there is no such string (or no application).
        /// </summary>
        public static string LoadString(this string key)
        {
            Application app = Application.Current;
            if (app == null)
            {
                return key;
            }

            string value = app.TryFindResource(key) as string;
            return value ?? key;
        }
    }
}
