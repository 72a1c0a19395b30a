// Stand-in for the disc engine (D2DCOM); see README.
// Source items (titles, their streams, CD tracks) and the reading of a folder or drive root.
// Only what the files tell is filled in; unknown values stay null, empty or 0.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace D2DCOM
{
    public interface D2DSource
    {
        string SelectedPath { get; set; }
        bool IsSupportGracenote { get; set; }
    }

    public class D2DSourceClass : D2DSource
    {
        public string SelectedPath { get; set; }
        public bool IsSupportGracenote { get; set; }
    }

    public interface D2DSourceItem
    {
        SourceItemType ItemType { get; }
        bool IsSelected { get; }
        void Select(bool select);
        bool HasPreview { get; }
        ID2DPreview GetPreview(int hwnd);
        D2DNameAndPath NameAndPath { get; }
    }

    /// <summary>Output file name and the folders (in order) below the destination.</summary>
    public interface D2DNameAndPath
    {
        string Name { get; set; }
        D2DPath Path { get; }
    }

    public interface D2DPath
    {
        void Clear();
        void Append(string segment);
    }

    public interface ID2DMetadataProvider
    {
        /// <summary>The stored value, or null when the source does not tell it.</summary>
        object GetMetadata(MetadataId id);
        void SetMetadata(MetadataId id, object value);
    }

    public interface ID2DAudioSourceItem : ID2DMetadataProvider
    {
        int Bitrate { get; set; }
    }

    public interface ID2DVideoSourceItem : ID2DMetadataProvider
    {
        double Framerate { get; set; }
        int OutputWidth { get; set; }
        int OutputHeight { get; set; }
    }

    public interface ID2DAggregateSourceItem : ID2DMetadataProvider
    {
        uint GetAudioItemCount();
        void GetAudioItem(uint index, out ID2DAudioSourceItem item);
        uint GetVideoItemCount();
        void GetVideoItem(uint index, out ID2DVideoSourceItem item);
    }

    internal class NameAndPathClass : D2DNameAndPath, D2DPath
    {
        public readonly List<string> Segments = new List<string>();
        public string Name { get; set; }
        public D2DPath Path { get { return this; } }
        public void Clear() { lock (Segments) Segments.Clear(); }
        public void Append(string segment) { lock (Segments) Segments.Add(segment); }
    }

    internal class MetadataItem : ID2DMetadataProvider
    {
        private readonly Dictionary<MetadataId, object> _values = new Dictionary<MetadataId, object>();

        public object GetMetadata(MetadataId id)
        {
            lock (_values)
            {
                object value;
                return _values.TryGetValue(id, out value) ? value : null;
            }
        }

        public void SetMetadata(MetadataId id, object value)
        {
            lock (_values)
            {
                _values[id] = value;
            }
        }
    }

    internal abstract class ItemBase : MetadataItem, D2DSourceItem
    {
        private readonly NameAndPathClass _nameAndPath = new NameAndPathClass();

        /// <summary>The files on the source that hold the item, in playing order.</summary>
        public readonly List<string> Files = new List<string>();

        public abstract SourceItemType ItemType { get; }
        public bool IsSelected { get; private set; }
        public void Select(bool select) { IsSelected = select; }
        public D2DNameAndPath NameAndPath { get { return _nameAndPath; } }
        public List<string> PathSegments { get { lock (_nameAndPath.Segments) return _nameAndPath.Segments.ToList(); } }

        /// <summary>Zero when the source does not tell the length.</summary>
        public abstract TimeSpan Length { get; }
        public bool HasPreview { get { return Length > TimeSpan.Zero; } }
        public ID2DPreview GetPreview(int hwnd) { return new Preview(Length); }
    }

    /// <summary>A CD track, or an audio stream of a title.</summary>
    internal class TrackItem : ItemBase, ID2DAudioSourceItem
    {
        public override SourceItemType ItemType { get { return SourceItemType.AudioTrack; } }
        public int Bitrate { get; set; }

        public override TimeSpan Length
        {
            get
            {
                object seconds = GetMetadata(MetadataId.MetadataId_Duration);
                return seconds == null ? TimeSpan.Zero : TimeSpan.FromSeconds(Convert.ToDouble(seconds));
            }
        }
    }

    internal class VideoStream : MetadataItem, ID2DVideoSourceItem
    {
        public double Framerate { get; set; }
        public int OutputWidth { get; set; }
        public int OutputHeight { get; set; }
    }

    internal class TitleItem : ItemBase, ID2DAggregateSourceItem
    {
        public readonly VideoStream Video = new VideoStream();
        public readonly List<TrackItem> Audio = new List<TrackItem>();

        public TitleItem(int number, string parentName)
        {
            SetMetadata(MetadataId.SG_ItemNumberInParent, number);
            SetMetadata(MetadataId.SG_ParentName, parentName);
            SetMetadata(MetadataId.SG_Title, string.Empty);
            NameAndPath.Name = string.Empty;
        }

        public override SourceItemType ItemType { get { return SourceItemType.AggregateItemType; } }

        public override TimeSpan Length
        {
            get
            {
                object frames = Video.GetMetadata(MetadataId.SG_FrameCount);
                object rate = Video.GetMetadata(MetadataId.SG_FrameRate);
                return frames == null || rate == null ? TimeSpan.Zero : TimeSpan.FromSeconds(Convert.ToDouble(frames) / Convert.ToDouble(rate));
            }
        }

        public uint GetAudioItemCount() { return (uint)Audio.Count; }
        public void GetAudioItem(uint index, out ID2DAudioSourceItem item) { item = Audio[(int)index]; }
        public uint GetVideoItemCount() { return 1; }
        public void GetVideoItem(uint index, out ID2DVideoSourceItem item) { item = Video; }
    }

    /// <summary>Reads a folder or drive root.</summary>
    internal static class SourceReader
    {
        public static List<ItemBase> Read(string root, out SourceType type, out int flags)
        {
            type = SourceType.Unsupported;
            flags = 0;
            var items = new List<ItemBase>();
            try
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    flags = (int)SourceFlag.SourceFlag_ReadError;
                    return items;
                }
                string parent = DiscName(root);
                string dvd = Path.Combine(root, "VIDEO_TS");
                string bd = Path.Combine(root, "BDMV");
                string avchd = Path.Combine(Path.Combine(root, "PRIVATE"), Path.Combine("AVCHD", "BDMV"));
                if (Directory.Exists(dvd))
                {
                    type = SourceType.DVDVideo;
                    ReadDvd(dvd, parent, items);
                }
                else if (FilesWith(Path.Combine(bd, "STREAM"), ".m2ts").Any())
                {
                    type = SourceType.BDVideo;
                    ReadClips(bd, ".m2ts", parent, items);
                }
                else if (FilesWith(Path.Combine(avchd, "STREAM"), ".mts").Any())
                {
                    type = SourceType.AVCHDVideo;
                    ReadClips(avchd, ".mts", parent, items);
                }
                // The longest title is the main movie, which the program numbers from 100.
                TitleItem main = items.OfType<TitleItem>().Where(t => t.Length > TimeSpan.Zero).OrderByDescending(t => t.Length).FirstOrDefault();
                if (main != null)
                {
                    main.SetMetadata(MetadataId.SG_ItemNumberInParent, 100);
                }
                if (type == SourceType.Unsupported)
                {
                    string[] tracks = FilesWith(root, ".cda", ".wav").ToArray();
                    // Nothing to send: Unsupported with no flag.
                    if (tracks.Length > 0)
                    {
                        type = SourceType.AudioCD;
                        for (int i = 0; i < tracks.Length; i++)
                        {
                            items.Add(ReadTrack(tracks[i], i + 1));
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                type = SourceType.Unsupported;
                flags = (int)SourceFlag.SourceFlag_ReadError;
                items.Clear();
            }
            return items;
        }

        /// <summary>The volume label of a drive root, or the name of a folder.</summary>
        private static string DiscName(string root)
        {
            string full = Path.GetFullPath(root);
            if (string.Equals(Path.GetPathRoot(full), full, StringComparison.OrdinalIgnoreCase))
            {
                try { return new DriveInfo(full).VolumeLabel; }
                catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException) { return string.Empty; }
            }
            return Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        /// <summary>Files of a folder with one of the extensions (any case), in name order.</summary>
        private static IEnumerable<string> FilesWith(string dir, params string[] extensions)
        {
            if (!Directory.Exists(dir))
            {
                return Enumerable.Empty<string>();
            }
            return Directory.GetFiles(dir)
                .Where(f => extensions.Any(x => string.Equals(Path.GetExtension(f), x, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);
        }

        // ---- Audio CD: a track per .cda or .wav file --------------------------------------------

        private static TrackItem ReadTrack(string file, int position)
        {
            var track = new TrackItem();
            track.Files.Add(file);
            string title = Path.GetFileNameWithoutExtension(file);
            int number = position;
            int? seconds = null;
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                Parse(() =>
                {
                    if (string.Equals(Path.GetExtension(file), ".cda", StringComparison.OrdinalIgnoreCase))
                    {
                        ReadCda(reader, ref number, ref seconds);
                    }
                    else
                    {
                        seconds = ReadWavSeconds(reader);
                    }
                });
            }
            track.SetMetadata(MetadataId.MetadataId_TrackNumber, number);
            track.SetMetadata(MetadataId.MetadataId_TrackTitle, title);
            if (seconds.HasValue)
            {
                track.SetMetadata(MetadataId.MetadataId_Duration, seconds.Value);
            }
            // Editable texts the files do not tell start empty, so that they can be set.
            track.SetMetadata(MetadataId.MetadataId_Artist, string.Empty);
            track.SetMetadata(MetadataId.MetadataId_AlbumArtist, string.Empty);
            track.SetMetadata(MetadataId.MetadataId_Album, string.Empty);
            track.NameAndPath.Name = title;
            return track;
        }

        /// <summary>RIFF "CDDA": fmt chunk with version, track number, serial, first sector, sector count.</summary>
        private static void ReadCda(BinaryReader r, ref int number, ref int? seconds)
        {
            if (r.BaseStream.Length < 44 || Ascii(r.ReadBytes(4)) != "RIFF")
            {
                return;
            }
            r.ReadUInt32();
            if (Ascii(r.ReadBytes(4)) != "CDDA" || Ascii(r.ReadBytes(4)) != "fmt ")
            {
                return;
            }
            r.ReadUInt32();
            r.ReadUInt16();
            number = r.ReadUInt16();
            r.ReadUInt32();
            r.ReadUInt32();
            seconds = (int)(r.ReadUInt32() / 75);
        }

        /// <summary>Whole seconds of a RIFF WAVE file: data size / byte rate; null when not told.</summary>
        private static int? ReadWavSeconds(BinaryReader r)
        {
            Stream s = r.BaseStream;
            if (s.Length < 12 || Ascii(r.ReadBytes(4)) != "RIFF")
            {
                return null;
            }
            r.ReadUInt32();
            if (Ascii(r.ReadBytes(4)) != "WAVE")
            {
                return null;
            }
            uint byteRate = 0;
            while (s.Length - s.Position >= 8)
            {
                string id = Ascii(r.ReadBytes(4));
                long size = r.ReadUInt32();
                long next = s.Position + size + (size & 1);
                if (id == "fmt " && size >= 16)
                {
                    r.ReadBytes(8);
                    byteRate = r.ReadUInt32();
                }
                else if (id == "data")
                {
                    long data = Math.Min(size, s.Length - s.Position);
                    return byteRate > 0 ? (int?)(data / byteRate) : null;
                }
                s.Position = next;
            }
            return null;
        }

        // ---- DVD-Video: a title per VTS_nn set ------------------------------------------------------

        private static void ReadDvd(string videoTs, string parent, List<ItemBase> items)
        {
            var vob = new Regex(@"^VTS_(\d\d)_([1-9])\.VOB$", RegexOptions.IgnoreCase);
            var sets = Directory.GetFiles(videoTs)
                .Select(f => new { File = f, Match = vob.Match(Path.GetFileName(f)) })
                .Where(x => x.Match.Success)
                .GroupBy(x => int.Parse(x.Match.Groups[1].Value))
                .OrderBy(g => g.Key);
            foreach (var set in sets)
            {
                var title = new TitleItem(set.Key, parent);
                title.Files.AddRange(set.OrderBy(x => x.Match.Groups[2].Value).Select(x => x.File));
                string ifo = Path.Combine(videoTs, string.Format("VTS_{0:00}_0.IFO", set.Key));
                if (File.Exists(ifo))
                {
                    byte[] data = File.ReadAllBytes(ifo);
                    Parse(() => ReadIfo(data, title));
                }
                items.Add(title);
            }
        }

        /// <summary>Video attributes, audio streams and the longest program chain of a VTS IFO.</summary>
        private static void ReadIfo(byte[] b, TitleItem title)
        {
            if (b.Length < 0x244 || Ascii(b, 0, 12) != "DVDVIDEO-VTS")
            {
                return;
            }
            VideoStream video = title.Video;
            bool mpeg2 = (b[0x200] >> 6) == 1;
            bool pal = ((b[0x200] >> 4) & 3) == 1;
            int size = (b[0x201] >> 2) & 3;
            if (mpeg2)
            {
                video.SetMetadata(MetadataId.SG_CodecType, (int)CodecType.CodecMpeg2);
            }
            video.SetMetadata(MetadataId.SG_SourceWidth, new[] { 720, 704, 352, 352 }[size]);
            video.SetMetadata(MetadataId.SG_SourceHeight, (pal ? 576 : 480) / (size == 3 ? 2 : 1));
            double fps = pal ? 25.0 : 30000 / 1001.0;
            video.SetMetadata(MetadataId.SG_FrameRate, fps);

            int audioCount = Math.Min(BE16(b, 0x202), 8);
            for (int i = 0; i < audioCount; i++)
            {
                int a = 0x204 + 8 * i;
                string codec;
                switch (b[a] >> 5)
                {
                    case 0: codec = "AC3"; break;
                    case 2:
                    case 3: codec = "MPEG"; break;
                    case 4: codec = "LPCM"; break;
                    case 6: codec = "DTS"; break;
                    default: codec = "Unknown"; break;
                }
                string language = ((b[a] >> 2) & 3) == 1 ? Ascii(b, a + 2, 2).ToLowerInvariant() : null;
                title.Audio.Add(AudioStream(codec, language != null && language.All(char.IsLetter) ? language : null));
            }

            long longest = 0;
            long pgcit = (long)BE32(b, 0xCC) * 2048;
            if (pgcit > 0 && pgcit + 8 <= b.Length)
            {
                int count = BE16(b, (int)pgcit);
                for (int i = 0; i < count && pgcit + 16 + 8 * i <= b.Length; i++)
                {
                    long pgc = pgcit + BE32(b, (int)pgcit + 8 + 8 * i + 4);
                    if (pgc + 8 <= b.Length)
                    {
                        longest = Math.Max(longest, DvdTimeMs(b, (int)pgc + 4));
                    }
                }
            }
            if (longest > 0)
            {
                video.SetMetadata(MetadataId.SG_FrameCount, (long)Math.Round(longest * fps / 1000));
            }
        }

        /// <summary>BCD hours, minutes, seconds, then frames with the frame rate in the top two bits.</summary>
        private static long DvdTimeMs(byte[] b, int p)
        {
            int fps = (b[p + 3] >> 6) == 1 ? 25 : 30;
            long seconds = (Bcd(b[p]) * 60 + Bcd(b[p + 1])) * 60 + Bcd(b[p + 2]);
            return seconds * 1000 + Bcd((byte)(b[p + 3] & 0x3F)) * 1000 / fps;
        }

        // ---- Blu-ray / AVCHD: a title per stream file, described by its clip information file ------

        private static void ReadClips(string bdmv, string extension, string parent, List<ItemBase> items)
        {
            string clipInf = Path.Combine(bdmv, "CLIPINF");
            string[] infos = FilesWith(clipInf, ".clpi", ".cpi").ToArray();
            int number = 0;
            foreach (string clip in FilesWith(Path.Combine(bdmv, "STREAM"), extension))
            {
                var title = new TitleItem(++number, parent);
                title.Files.Add(clip);
                string info = infos.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), Path.GetFileNameWithoutExtension(clip), StringComparison.OrdinalIgnoreCase));
                if (info != null)
                {
                    byte[] data = File.ReadAllBytes(info);
                    Parse(() => ReadClipInfo(data, title));
                }
                items.Add(title);
            }
        }

        /// <summary>
        /// Clip information ("HDMV"): the sequence info gives the presentation times (45 kHz), the
        /// program info the streams with their coding type, video format and audio language.
        /// </summary>
        private static void ReadClipInfo(byte[] b, TitleItem title)
        {
            if (b.Length < 28 || Ascii(b, 0, 4) != "HDMV")
            {
                return;
            }
            VideoStream video = title.Video;
            int p = (int)BE32(b, 8) + 5;
            long ticks = 0;
            int atcCount = b[p++];
            for (int a = 0; a < atcCount; a++)
            {
                p += 4;
                int stcCount = b[p];
                p += 2;
                for (int s = 0; s < stcCount; s++)
                {
                    ticks += unchecked(BE32(b, p + 10) - BE32(b, p + 6));
                    p += 14;
                }
            }
            p = (int)BE32(b, 12) + 5;
            if (b[p++] == 0)
            {
                return;
            }
            p += 6;
            int streams = b[p];
            p += 2;
            bool videoSeen = false;
            for (int i = 0; i < streams; i++)
            {
                int q = p + 2;
                int length = b[q];
                int coding = b[q + 1];
                int format = b[q + 2] >> 4;
                int rate = b[q + 2] & 0x0F;
                if (!videoSeen && (coding == 0x01 || coding == 0x02 || coding == 0x1B || coding == 0xEA))
                {
                    videoSeen = true;
                    if (coding == 0x02) video.SetMetadata(MetadataId.SG_CodecType, (int)CodecType.CodecMpeg2);
                    if (coding == 0x1B) video.SetMetadata(MetadataId.SG_CodecType, (int)CodecType.CodecH264);
                    int height = new[] { 0, 480, 576, 480, 1080, 720, 1080, 576 }[format & 7];
                    if (height > 0)
                    {
                        video.SetMetadata(MetadataId.SG_SourceWidth, height == 1080 ? 1920 : height == 720 ? 1280 : 720);
                        video.SetMetadata(MetadataId.SG_SourceHeight, height);
                    }
                    double fps = new[] { 0, 24000 / 1001.0, 24, 25, 30000 / 1001.0, 0, 50, 60000 / 1001.0 }[rate & 7];
                    if (fps > 0)
                    {
                        video.SetMetadata(MetadataId.SG_FrameRate, fps);
                        video.SetMetadata(MetadataId.SG_FrameCount, (long)Math.Round(ticks * fps / 45000));
                    }
                }
                string codec = null;
                switch (coding)
                {
                    case 0x03:
                    case 0x04: codec = "MPEG"; break;
                    case 0x80: codec = "LPCM"; break;
                    case 0x81: codec = "AC3"; break;
                    case 0x82: codec = "DTS"; break;
                    case 0x83: codec = "HDA"; break; // lossless HD audio, as the program names it
                    case 0x84: codec = "EAC3"; break;
                    case 0x85:
                    case 0x86: codec = "HDAHD"; break;
                }
                if (codec != null)
                {
                    title.Audio.Add(AudioStream(codec, TwoLetterLanguage(Ascii(b, q + 3, 3))));
                }
                p = q + 1 + length;
            }
        }

        // ---- helpers ----------------------------------------------------------------------------

        private static TrackItem AudioStream(string codec, string language)
        {
            var stream = new TrackItem();
            stream.SetMetadata(MetadataId.SG_CodecAbsolute, "Audio.Codec." + codec);
            if (language != null)
            {
                stream.SetMetadata(MetadataId.MetadataId_Language, language);
            }
            return stream;
        }

        private static readonly Dictionary<string, string> BibliographicCodes = new Dictionary<string, string>
        {
            { "ger", "de" }, { "fre", "fr" }, { "dut", "nl" }, { "chi", "zh" }, { "cze", "cs" }, { "gre", "el" },
            { "rum", "ro" }, { "slo", "sk" }, { "ice", "is" }, { "per", "fa" }, { "may", "ms" }, { "mac", "mk" },
        };

        /// <summary>ISO 639-2 code to the two-letter code; null when there is none.</summary>
        private static string TwoLetterLanguage(string code)
        {
            code = code.ToLowerInvariant();
            string two;
            if (BibliographicCodes.TryGetValue(code, out two))
            {
                return two;
            }
            CultureInfo culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .FirstOrDefault(c => c.ThreeLetterISOLanguageName == code && c.TwoLetterISOLanguageName.Length == 2);
            return culture == null ? null : culture.TwoLetterISOLanguageName;
        }

        /// <summary>A file cut short or malformed leaves the values read so far.</summary>
        private static void Parse(Action read)
        {
            try { read(); }
            catch (Exception e) when (e is IndexOutOfRangeException || e is EndOfStreamException) { }
        }

        private static int Bcd(byte v) { return (v >> 4) * 10 + (v & 0x0F); }
        private static int BE16(byte[] b, int p) { return (b[p] << 8) | b[p + 1]; }
        private static uint BE32(byte[] b, int p) { return (uint)((b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]); }
        private static string Ascii(byte[] b) { return Encoding.ASCII.GetString(b); }
        private static string Ascii(byte[] b, int p, int n) { return p + n <= b.Length ? Encoding.ASCII.GetString(b, p, n) : string.Empty; }
    }
}
