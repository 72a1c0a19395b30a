using System;
using NeGA;
using System.Drawing;
using System.Globalization;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows;
using Ellemex.License;

namespace Disc2Device.Helper
{
    /// <summary>
    /// Google Analytics helper
    /// </summary>
    public sealed class GAnalyticsHelper
    {
        /// <summary>
        /// Created eagerly when the type is first used; the private constructor keeps it the only
        /// instance.
        /// </summary>
        private static GAnalyticsHelper _instance = new GAnalyticsHelper();
        private Disc2DeviceVM _disc2DeviceVM;
        private MainWindow _parentWindow;
        private TrackerManager _trackerManager = new TrackerManager();

        private GAnalyticsHelper()
        {
        }

        /// <summary>
        /// Gets singleton instance
        /// </summary>
        public static GAnalyticsHelper Instance
        {
            get { return _instance; }
        }
        public int GetTrackingItemCount()
        {
            int itemCount = 0;
            try
            {
                // Any failure while reading the queue count gives zero.
                if (_trackerManager != null)
                {
                    itemCount = _trackerManager.QueuedItemCount;
                }
            }
            catch
            {

            }
            return itemCount;
        }

        /// <summary>
        /// Must be called before StartGATrack and SendCustomDataProductType, which read the view
        /// model.
        /// </summary>
        public void LoadDisc2DeviceVM(MainWindow parentWindow, Disc2DeviceVM disc2DeviceVM)
        {
            _disc2DeviceVM = disc2DeviceVM;
            _parentWindow = parentWindow;
        }

        public void HideMainWindow()
        {
            if (_parentWindow!=null)
            {
                _parentWindow.HideWindow();
            }
        }
        /// <summary>
        /// Evaluated once on first read and cached for the life of the process, so later registry
        /// or licence changes are not seen until restart.
        /// </summary>
        private bool? canCollectData;
        /// <summary>
        /// check if user joined program and has permissions to collect data.
        /// </summary>
        public bool CanCollectData
        {
            get
            {
                if (!canCollectData.HasValue)
                {
                    // Both a licence limitation above zero and the machine-wide registry opt-in
                    // are needed.
                    canCollectData = (LicenseHelper.GetLimitation(LicenseLimitationId.ELLEMEX_D2D_EXTERN_TRACK, 2) > 0) && (RegistryHelper.IsEnableUsageStatistics);
                }
                return (canCollectData == true);
            }
        }
        
        /// <summary>
        /// Start Google Analytics track
        /// </summary>
        public void StartGATrack(string appName, string appVersion)
        {
            try
            {
                // Without consent nothing is started; every public tracking method repeats this
                // check.
                if (!CanCollectData)
                    return;

                Rectangle screenBounds = Screen.PrimaryScreen.Bounds;
                var startupInfo = new StartupInfo
                {
                    TrackingId = NeroD2DTrack.TrackingId,
                    ClientId = NeroD2DTrack.GetClientId(_disc2DeviceVM),
                    Domain = NeroD2DTrack.Domain,
                    AppName = appName,
                    AppVersion = appVersion,
                    OneSessionCount = NeroD2DTrack.GetSessionCount(),
                    IntervalInMilliseconds = 100,
                    Solution = string.Format(CultureInfo.CurrentCulture, "{0}x{1}", screenBounds.Width, screenBounds.Height)
                };
                this._trackerManager.StartAnalyticsTrack(startupInfo);
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.Message);
            }
        }

        /// <summary>
        /// Stop Google Analytics track
        /// </summary>
        public void StopGATrack()
        {
            try
            {
                if (!CanCollectData)
                    return;

                this._trackerManager.StopAnalyticsTrack();
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.Message);
            }
        }

        /// <summary>
        /// track like event
        /// </summary>
        /// <param name="category">GAnalyzeStringCategory</param>
        /// <param name="action">GAnalyzeStringAction or action description</param>
        /// <param name="label">GAnalyzeStringLabel. Like details information for action</param>
        /// <param name="screen">Current screen name</param>
        public void TrackEvent(string category, string action, string label, string screen= GAnalyzeStringScreen.StartScreen)
        {
            try
            {
                if (!CanCollectData)
                    return;

                // An event without a category is dropped.
                if (string.IsNullOrEmpty(category))
                {
                    return ;
                }

                var trackEvent = new TrackEvent
                {
                    Category = category,
                    Action = action,
                    Label = label,
                    Screen = screen

                };
                this._trackerManager.TrackItem(trackEvent);
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.Message);
            }
        }
        
        /// <summary>
        /// track screen like page
        /// </summary>
        /// <param name="title">Title for screen</param>
        /// <param name="path">Path for screen like MainWindow/RipAudioControl/etc...</param>
        public void TrackPageView(string title, string path)
        {
            try
            {
                if (!CanCollectData)
                    return;
                
                // A page view without a title is dropped.
                if (string.IsNullOrEmpty(title))
                {
                    return;
                }

                var trackPageView = new TrackPageView
                {
                    Screen = title,
                    PageUrl=path
                };
                this._trackerManager.TrackItem(trackPageView);
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.Message);
            }
        }

        /// <summary>
        /// Track custom dimentions and metrics
        /// </summary>
        /// <param name="position">custom position: Index [1-20] | Dimension | Metric</param>
        /// <param name="value">string value</param>
        /// <param name="screen">Current screen</param>
        public void TrackCustomData(uint position, string value, string screen = GAnalyzeStringScreen.StartScreen)
        {
            try
            {
                if (!CanCollectData)
                    return;

                // Only slots 1 to 20 are accepted; anything else is dropped without sending.
                if ((position < 1) || (position > 20))
                    return;

                var keyValueData = new TrackCustomData
                {
                    Position = position,
                    Screen = screen,
                    Value = value
                };
                this._trackerManager.TrackItem(keyValueData);
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.Message);
            }
        }

        public void SendCustomDataProductType()
        {
            if (!CanCollectData)
                return;
            if (_disc2DeviceVM == null)
                return;
            DateTime lastSend = _disc2DeviceVM.Settings.GAnalyzeSettings.LastSendProductTypeTime;
            DateTime now = DateTime.Now;
            // Sends at most once per 30 whole days; for example, 29 days and 23 hours after the
            // last send, nothing is sent.
            if (now.Subtract(lastSend).Days >= 30)
            {
                string productName = LicenseHelper.GetProductName();
                if (!string.IsNullOrEmpty(productName))
                {
                    this.TrackCustomData(GAnalyzeCustomDataIndex.ProductType, productName);
                }
                // The time is updated even when the product name is empty, so an empty name also
                // waits another 30 days.
                _disc2DeviceVM.Settings.GAnalyzeSettings.LastSendProductTypeTime = now;
            }
        }
    }

    /// <summary>
    /// Use with NeroGA 
    /// </summary>
    public class NeroD2DTrack
    {
        public const string TrackingId = "UA-00000000-0";
        public const string Domain = "www.vendor.example";
        public const int SessionCount = 450;

        private static string ClientId = string.Empty;

        /// <summary>
        /// Creates a GUID on first use and stores it in settings so later sessions report the same
        /// client; it persists only once settings are saved.
        /// </summary>
        public static string GetClientId(Disc2DeviceVM disc2DeviceVM)
        {
            ClientId = disc2DeviceVM.Settings.GAnalyzeSettings.ClientId;
            if (string.IsNullOrEmpty(ClientId))
            {
                ClientId = disc2DeviceVM.Settings.GAnalyzeSettings.ClientId = Guid.NewGuid().ToString();
            }
            return ClientId;
        }

        public static int GetSessionCount()
        {
            return SessionCount;
        }
    }

    public class GAnalyzeStringScreen
    {
        public const string StartScreen = "Start screen";
    }

    /// <summary>
    /// string to track category
    /// </summary>
    public class GAnalyzeStringCategory
    {
        public const string Level1 = "Level 1";
        public const string Level2 = "Level 2";
        public const string Level3 = "Level 3";
        public const string Level4 = "Level 4";
    }

    /// <summary>
    /// string to track action
    /// </summary>
    public class GAnalyzeStringAction
    {
        public const string RipFromVideoDisc = "Rip from video disc";
        public const string RipFromDVD_Video = "Rip from DVD-Video";
        public const string RipFromAVCHD = "Rip from AVCHD";
        public const string RipFromBD = "Rip from BD";
        ///
        /// Rip from Audio CD
        ///
        public const string RipFromAudioCD = "Rip from Audio CD";

        ///
        /// Rip disc to
        ///
        public const string RipDiscTo = "Rip disc to";

        ///
        /// Rip disc to removable device
        ///
        public const string RipDiscToRemovableDevice = "Rip disc to removable device";

        ///
        /// Rip disc to video to removable device
        ///
        public const string RipDiscToVideoToRemovableDevice = "Rip disc to video to removable device";
        ///
        /// Rip disc to video to removable device
        ///
        public const string RipDiscToVideoToRemovableDeviceFormat = "Rip disc to video to removable device {0}";
        ///
        /// Rip disc to audio to removable device
        ///
        public const string RipDiscToAudioToRemovableDevice = "Rip disc to audio to removable device";
        ///
        /// Rip disc to audio to removable device
        ///
        public const string RipDiscToAudioToRemovableDeviceFormat = "Rip disc to audio to removable device {0}";

        ///
        /// Rip disc to PC
        ///
        public const string RipDiscToPC = "Rip disc to PC";

        ///
        /// Rip disc to video to PC
        ///
        public const string RipDiscToVideoToPC = "Rip disc to video to PC";

        ///
        /// Rip disc to audio to PC
        ///
        public const string RipDiscToAudioToPC = "Rip disc to audio to PC";

        ///
        /// Rip disc to iTunes
        ///
        public const string RipDiscToITunes = "Rip disc to iTunes";

        ///
        /// Rip disc to video to iTunes
        ///
        public const string RipDiscToVideoToITunes = "Rip disc to video to iTunes";

        ///
        /// Rip disc to audio to iTunes
        ///
        public const string RipDiscToAudioToITunes = "Rip disc to audio to iTunes";

        ///
        /// Rip disc to Nero Recode
        ///
        public const string RipDiscToNeroRecode = "Rip disc to Nero Recode";

        ///
        /// Rip disc to video to Nero Recode
        ///
        public const string RipDiscToVideoToNeroRecode = "Rip disc to video to Nero Recode";

        ///
        /// Rip disc to audio to Nero Recode
        ///
        public const string RipDiscToAudioToNeroRecode = "Rip disc to audio to Nero Recode";

        ///
        /// Rip disc to DropBox
        ///
        public const string RipDiscToDropBox = "Rip disc to DropBox";

        ///
        /// Rip disc to video to DropBox
        ///
        public const string RipDiscToVideoToDropBox = "Rip disc to video to DropBox";

        ///
        /// Rip disc to audio to DropBox
        ///
        public const string RipDiscToAudioToDropBox = "Rip disc to audio to DropBox";

        ///
        /// Rip disc to OneDrive
        ///
        public const string RipDiscToOneDrive = "Rip disc to OneDrive";

        ///
        /// Rip disc to video to OneDrive
        ///
        public const string RipDiscToVideoToOneDrive = "Rip disc to video to OneDrive";

        ///
        /// Rip disc to audio to OneDrive
        ///
        public const string RipDiscToAudioToOneDrive = "Rip disc to audio to OneDrive";

        ///
        /// Rip disc to Google Drive
        ///
        public const string RipDiscToGoogleDrive = "Rip disc to Google Drive";

        ///
        /// Rip disc to video to Google Drive
        ///
        public const string RipDiscToVideoToGoogleDrive = "Rip disc to video to Google Drive";

        ///
        /// Rip disc to audio to Google Drive
        ///
        public const string RipDiscToAudioToGoogleDrive = "Rip disc to audio to Google Drive";
    }

    /// <summary>
    /// string to track label
    /// </summary>
    public class GAnalyzeStringLabel
    {
        public const string General = "General";
        public const string RipFromVideoDisc = "Rip from video disc";
        ///
        /// Rip disc to
        ///
        public const string RipDiscTo = "Rip disc to";

        ///
        /// Rip disc to removable device
        ///
        public const string RipDiscToRemovableDevice = "Rip disc to removable device";

        ///
        /// Rip disc to video to removable device
        ///
        public const string RipDiscToVideoToRemovableDevice = "Rip disc to video to removable device";

        ///
        /// Rip disc to audio to removable device
        ///
        public const string RipDiscToAudioToRemovableDevice = "Rip disc to audio to removable device";

        ///
        /// Rip disc to PC
        ///
        public const string RipDiscToPC = "Rip disc to PC";
        ///
        /// Rip disc to iTunes
        ///
        public const string RipDiscToITunes = "Rip disc to iTunes";

        ///
        /// Rip disc to Nero Recode
        ///
        public const string RipDiscToNeroRecode = "Rip disc to Nero Recode";

        ///
        /// Rip disc to DropBox
        ///
        public const string RipDiscToDropBox = "Rip disc to DropBox";

        ///
        /// Rip disc to OneDrive
        ///
        public const string RipDiscToOneDrive = "Rip disc to OneDrive";

        ///
        /// Rip disc to Google Drive
        ///
        public const string RipDiscToGoogleDrive = "Rip disc to Google Drive";
    }
    
    /// <summary>
    /// Custom dimention for specific data to track.
    /// custom dimension
    /// https://developers.google.com/analytics/devguides/collection/gajs/customdimsmets?hl=ru 
    /// </summary>
    public class GAnalyzeCustomDataIndex
    {
        /// <summary>
        /// Index used as the slot for TrackCustomData, so it must stay within 1 to 20.
        /// </summary>
        public const uint ProductType = 1;//- Dimension | Scope: Hit
    }
}
