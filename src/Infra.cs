/*
 * Runs a delegate and turns a COMException into a caller-given default; other exceptions also give
 * the default unless rethrowNonComException is set.
 */
namespace Disc2Device {
    using System;
    using System.Runtime.InteropServices;

    internal static class Infra {
        public static void SafeCOMCall(Action action, bool rethrowNonComException = false)
        {
            // A null action still passes the null check below because it is wrapped; calling it
            // then throws NullReferenceException, which is handled as a non-COM exception.
            SafeCOMCall<bool>(false, () => {
                action();
                return true;
            }, rethrowNonComException);
        }

        public static T SafeCOMCall<T>(T defaultValue, Func<T> action, bool rethrowNonComException = false)
        {
            if (action == null)
            {
                return defaultValue;
            }
            try
            {
                return action();
            }
            catch (COMException)
            {
                return defaultValue;
            }
            catch (Exception ex)
            {
                if (rethrowNonComException)
                {
                    throw ex;
                }
                return defaultValue;
            }
        }
    }
}
