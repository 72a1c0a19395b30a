/*
 * Builds small source folders on disk, reads them through the engine's detection and item events
 * as the main view model does, and checks the view models made from the items. One test writes WAV
 * files and expects an audio CD whose track numbers, titles, lengths and output names follow the
 * files. Another builds a Blu-ray folder layout, sets video metadata by hand and checks the length
 * and the output size under several quality settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using D2DCOM;
using Disc2Device;
using Disc2Device.Helper;
using Xunit;

namespace D2D.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp folder, and
    /// Dispose deletes it with everything inside.
    /// </summary>
    public class SourceItemTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "d2d-src-" + Guid.NewGuid().ToString("N"));

        public SourceItemTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>Reads the folder through the engine as Disc2DeviceVM does: detection, then the items.</summary>
        private List<D2DSourceItem> ReadSource(out SourceType type)
        {
            var detected = new ManualResetEvent(false);
            var done = new ManualResetEvent(false);
            var items = new List<D2DSourceItem>();
            SourceType found = SourceType.None;
            D2DController controller = new D2DControllerClass();
            controller.OnSourceDetected += (t, flags) => { found = t; detected.Set(); };
            controller.OnSourceItem += (item, finalCount) =>
            {
                // The engine may pass a null item. The count check still runs, so a source with a
                // final count of 0 still sets the done signal.
                if (item != null)
                {
                    items.Add(item);
                }
                // Items arrive one by one, and the wait ends once as many have come as the final
                // count names.
                if (items.Count >= finalCount)
                {
                    done.Set();
                }
            };
            controller.SetAndInitSource(new D2DSourceClass { SelectedPath = _folder });
            Assert.True(detected.WaitOne(10000));
            // An unsupported source sends no items, so only detection is awaited. Each wait gives
            // up after 10 seconds and fails the assert.
            if (found != SourceType.Unsupported)
            {
                Assert.True(done.WaitOne(10000));
            }
            type = found;
            return items;
        }

        private static void WriteWav(string path, int seconds)
        {
            // The data is 8000 Hz, mono, 8-bit, so one second is 8000 bytes. For 2 seconds the
            // data chunk is 16000 zero bytes and the RIFF size is 36 + 16000 = 16036.
            const int byteRate = 8000;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write("RIFF".ToCharArray());
                writer.Write(36 + seconds * byteRate);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(8000);
                writer.Write(byteRate);
                writer.Write((short)1);
                writer.Write((short)8);
                writer.Write("data".ToCharArray());
                writer.Write(seconds * byteRate);
                writer.Write(new byte[seconds * byteRate]);
            }
        }

        [Fact]
        public void AudioCdTracksComeInOrderWithNumberTitleLengthAndOutputName()
        {
            // The files are written in reverse order, so the ascending order checked below does
            // not come from the order of creation.
            WriteWav(Path.Combine(_folder, "Track02 Outro.wav"), 3);
            WriteWav(Path.Combine(_folder, "Track01 Intro.wav"), 2);

            SourceType type;
            List<D2DSourceItem> items = ReadSource(out type);

            Assert.Equal(SourceType.AudioCD, type);
            List<AudioCDSourceItemVM> tracks = items.Select(item =>
            {
                // The album artist is given, so no placeholder text has to be loaded.
                ((ID2DMetadataProvider)item).SetMetadata((MetadataId)803610081, "Band");
                return (AudioCDSourceItemVM)SourceItemVM.Factory(item);
            }).ToList();

            Assert.Equal(new[] { 1, 2 }, tracks.Select(t => t.ItemNo));
            Assert.Equal(new[] { "Track01 Intro", "Track02 Outro" }, tracks.Select(t => t.Title));
            // The lengths come from the WAV data: 16000 and 24000 bytes at 8000 bytes a second.
            Assert.Equal(new[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3) }, tracks.Select(t => t.Duration));
            // The output name is the two-digit track number, a space and the title.
            Assert.Equal("01 Track01 Intro", items[0].NameAndPath.Name);

            bool changed = false;
            tracks[0].Changed += (s, e) => changed = true;
            // Renaming through the view model raises Changed and rebuilds the item's output name
            // from the new title.
            tracks[0].Title = "Intro";

            Assert.True(changed);
            Assert.Equal("01 Intro", items[0].NameAndPath.Name);
        }

        [Fact]
        public void ATitleLastsItsFramesAtItsRateAndQualityScalesItToTheMaximumWidthOrTheSuggestedSize()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "BDMV", "STREAM"));
            // An empty .m2ts file under BDMV/STREAM is enough for the folder to be detected as
            // Blu-ray video.
            File.WriteAllBytes(Path.Combine(_folder, "BDMV", "STREAM", "00001.m2ts"), new byte[0]);

            SourceType type;
            List<D2DSourceItem> items = ReadSource(out type);

            Assert.Equal(SourceType.BDVideo, type);
            ID2DVideoSourceItem video;
            ((ID2DAggregateSourceItem)items[0]).GetVideoItem(0, out video);
            video.SetMetadata(MetadataId.SG_SourceWidth, 1920);
            video.SetMetadata(MetadataId.SG_SourceHeight, 1080);
            // The frame count is set as a long and the rate as a double, which the view model
            // reads for the length: 2500 frames at 25 fps give 100 seconds.
            video.SetMetadata(MetadataId.SG_FrameCount, 2500L);
            video.SetMetadata(MetadataId.SG_FrameRate, 25.0);
            var title = (AggregateSourceItemVM)SourceItemVM.Factory(items[0]);

            Assert.Equal(TimeSpan.FromSeconds(100), title.Duration);

            // A maximum width of 1280 scales the 1920 by 1080 source to 1280 wide, and the height
            // follows as 1080 × 1280 / 1920 = 720.
            title.ApplyQualitySetting(new OutputQualityItem("high", 1280));
            Assert.Equal(1280, video.OutputWidth);
            Assert.Equal(720, video.OutputHeight);

            // A 4:3 suggestion is narrower than the 16:9 source: the width is kept, the height follows.
            title.ApplyQualitySetting(new OutputQualityItem("device", 0, new Resolution(640, 480)));
            // The height follows as 1080 × 640 / 1920 = 360.
            Assert.Equal(640, video.OutputWidth);
            Assert.Equal(360, video.OutputHeight);

            // A wider suggestion keeps the height instead.
            title.ApplyQualitySetting(new OutputQualityItem("device", 0, new Resolution(1000, 360)));
            // The height of 360 is kept, and the width follows as 1920 × 360 / 1080 = 640.
            Assert.Equal(640, video.OutputWidth);
            Assert.Equal(360, video.OutputHeight);

            // A source that already fits is left at its own size.
            title.ApplyQualitySetting(new OutputQualityItem("max", 2560));
            // A maximum of 2560 is above the source's 1920, so the width is not raised.
            Assert.Equal(1920, video.OutputWidth);
        }
    }
}
