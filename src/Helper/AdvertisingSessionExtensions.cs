using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Ellemex.License;

namespace Disc2Device.Helper
{
    /// <summary>
    /// Extension methods for the static class
    /// </summary>
    internal static class AdvertisingSessionExtensions
    {
        /// <summary>
        /// Function to determine, that we have a demo
        /// even in the limitation events
        /// </summary>
        /// <param name="limitationEvent">LimitationEvent</param>
        /// <returns>If this is a demo</returns>
        internal static bool IsDemo(this LimitationEvent limitationEvent)
        {
            // Product and feature advertising both count as demo mode.
            return limitationEvent.adverType == AdvertisingType.ELLEMEX_PRODUCT_ADVER ||
                   limitationEvent.adverType == AdvertisingType.ELLEMEX_FEATURE_ADVER;
        }

        /// <summary>
        /// Function to determine, that we are in a patent activation
        /// even in the limitation events
        /// </summary>
        /// <param name="limitationEvent">LimitationEvent</param>
        /// <returns>If this is a patent activation</returns>
        internal static bool IsPatentActivation(this LimitationEvent limitationEvent)
        {
            // Both the activation dialog and its exit variant count as patent activation.
            return limitationEvent.adverType == AdvertisingType.PATENT_ACTIVATION_DIALOG ||
                   limitationEvent.adverType == AdvertisingType.PATENT_ACTIVATION_EXIT_DIALOG;
        }

        /// <summary>
        /// Function to determine, that we have an expired demo
        /// even in the limitation events
        /// </summary>
        /// <param name="limitationEvent">LimitationEvent</param>
        /// <returns>If this is an demo expired</returns>
        internal static bool IsDemoExpired(this LimitationEvent limitationEvent)
        {
            return limitationEvent.adverType == AdvertisingType.ELLEMEX_DEMO_EXPIRED;
        }

        /// <summary>
        /// Traces the limitations in the output window of visual studio
        /// </summary>
        /// <param name="limitationEvents">Limitation events</param>
        /// <param name="description">Description</param>
        [Conditional("DEBUG")]
        internal static void TraceLimitations(IEnumerable<LimitationEvent> limitationEvents, string description)
        {
            // Enumerates the sequence twice, once here and once in the loop, so a lazy sequence is
            // evaluated twice. The whole method is dropped from non-DEBUG builds.
            if (limitationEvents.Any())
            {
                Trace.TraceInformation("----- {0} -----", description);
                string dataString = string.Empty;
                foreach (var limitationEvent in limitationEvents)
                {
                    dataString = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", Thread.CurrentThread.ManagedThreadId, limitationEvent.limId, limitationEvent.adverType, limitationEvent.expDate);
                    Trace.TraceInformation(dataString);
                }
                // The separator is as long as the last traced line, for example a 20-character
                // line gives 20 underscores.
                Trace.TraceInformation(CreateSeparator(dataString.Length));
            }
        }

        private static string CreateSeparator(int length)
        {
            // A negative length would make the string constructor throw, so it gives an empty
            // string instead.
            if (length < 0)
            {
                return string.Empty;
            }

            return new string('_', length);
        }


        /// <summary>
        /// Removes a range of limitation events from the session
        /// </summary>
        /// <param name="session">Session</param>
        /// <param name="limitationEvents">Limitation events to remove</param>
        internal static void RemoveEventRange(this IAdvertisingSession session, IEnumerable<LimitationEvent> limitationEvents)
        {
            // Removes by eventId, one call per event; an empty sequence leaves the session
            // unchanged.
            foreach (var limitationEvent in limitationEvents)
            {
                session.RemoveEvent(limitationEvent.eventId);
            }
        }

        /// <summary>
        /// Removes events from the session that are linked to the specified limitation id
        /// </summary>
        /// <param name="session">Session</param>
        /// <param name="limitationId">Limitation id</param>
        internal static void RemoveEvents(this IAdvertisingSession session, LicenseLimitationId limitationId)
        {
            // Every event whose limId matches is removed, not just the first.
            var limitationEvents = session.GetEventList();
            foreach (var limitationEvent in limitationEvents)
            {
                if (limitationEvent.limId == limitationId)
                {
                    session.RemoveEvent(limitationEvent.eventId);
                }
            }
        }
    }
}
