using System;
using Disc2Device.Controls;
using D2DCOM;

namespace Disc2Device
{
    public partial class Disc2DeviceVM
    {
        /// <summary>
        /// Runs on a worker task. Creates the engine controller and subscribes its callbacks, then
        /// detects the source; while no drive is available the WaitForSource page is shown until
        /// NotifySourceArrival reports a new volume. Returns false when detection is cancelled.
        /// Dependency properties are only set through the dispatcher.
        /// </summary>
        public bool InitController()
        {
            d2dcontroller = new D2DControllerClass();
            d2dcontroller.OnSourceDetected += OnSourceDetected;
            d2dcontroller.OnSourceItem += OnSourceItem;
            d2dcontroller.OnProgress += OnProgress;
            d2dcontroller.OnFatalError += OnFatalError;
            d2dcontroller.OnMetadataArrival += OnMetadataArrival;
            d2dcontroller.OnMetadataMismatch += OnMetadataMismatch;
            d2dcontroller.OnMetadataNoMatch += OnMetadataNoMatch;
            d2dcontroller.OnMetadataQueryStart += OnMetadataQueryStart;
            d2dcontroller.OnTargetChanged += OnTargetChanged;

            Dispatcher.Invoke((Action)StoreMainWindowHandle);

            WaitForSourceResult result = DetectSource();
            while (result == WaitForSourceResult.Wait)
            {
                Dispatcher.Invoke((Action)ShowWaitForSourceStep);
                waitForSourceDetected.WaitOne();
                result = DetectSource();
            }

            if (result != WaitForSourceResult.Succeeded)
            {
                return false;
            }

            Dispatcher.Invoke((Action)ShowSelectDestinationStep);
            InitDevices();
            InitRecentDevices();
            return true;
        }

        /// <summary>
        /// Runs once. The settings are saved first, so the window geometry that MainWindow writes
        /// just before Dispose reaches the file.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                Settings.Save();

                if (d2dcontroller != null)
                {
                    Infra.SafeCOMCall(CancelController);
                }
                ReleaseItems();

                if (PlaybackController != null)
                {
                    PlaybackController.Dispose();
                }
                if (_advertisingSession != null)
                {
                    _advertisingSession.Dispose();
                }
                if (PlayerWindow != null)
                {
                    PlayerWindow.Close();
                }
                ProgressWindow.CloseProgressWindow();
            }

            _disposed = true;
        }
    }
}
