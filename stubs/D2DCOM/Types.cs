// Stand-in for the disc engine (D2DCOM); see README.
// The enums, small records and callback signatures the program uses with the engine.
using System.Collections;

namespace D2DCOM
{
    public enum SourceType
    {
        Unsupported = 0,
        AudioCD = 1,
        DVDVideo = 2,
        BDVideo = 3,
        AVCHDVideo = 4,
        None = 5,
    }

    /// <summary>Bits of the flags passed with OnSourceDetected.</summary>
    public enum SourceFlag
    {
        SourceFlag_UnknownSource = 1,
        SourceFlag_Protected = 2,
        SourceFlag_ReadError = 4,
    }

    public enum SourceItemType
    {
        /// <summary>A title: one video stream and its audio streams.</summary>
        AggregateItemType = 1,
        /// <summary>A CD track, or one audio stream of a title.</summary>
        AudioTrack = 2,
    }

    public enum MetadataId
    {
        SG_Title = 1,
        /// <summary>Number of frames of the video stream; with SG_FrameRate it gives the length.</summary>
        SG_FrameCount = 2,
        SG_FrameRate = 3,
        SG_SourceWidth = 4,
        SG_SourceHeight = 5,
        /// <summary>An int holding a <see cref="CodecType"/>.</summary>
        SG_CodecType = 6,
        SG_ItemNumberInParent = 7,
        SG_ParentName = 8,
        /// <summary>Codec name of an audio stream, e.g. "Audio.Codec.AC3"; null on a CD track.</summary>
        SG_CodecAbsolute = 1538429593,
        /// <summary>Length of a CD track in whole seconds.</summary>
        MetadataId_Duration = 2046401074,
        /// <summary>Two-letter language code of an audio stream.</summary>
        MetadataId_Language = -1762352088,
        MetadataId_Artist = 1280822963,
        MetadataId_AlbumArtist = 803610081,
        MetadataId_VariousArtists = -718423031,
        MetadataId_TrackTitle = -1973750809,
        MetadataId_Album = -872519401,
        MetadataId_TrackNumber = 1109891994,
    }

    public enum CodecType
    {
        CodecDivx = 1,
        CodecH264 = 2,
        CodecMpeg2 = 3,
        CodecMpeg4ASP = 4,
        CodecMpeg4SP = 5,
    }

    public enum ErrorCode
    {
        ErrorCode_NoError = 0,
        ErrorCode_UserCancelled = 1,
        ErrorCode_StartingBDVideoConversionFailed = 2,
        /// <summary>Raised at the end of a send when items could not be read (see FailedSourceItems).</summary>
        ErrorCode_LicenseSystemFailed = 3,
        /// <summary>The destination can't be written for want of permission (found before any progress).</summary>
        ErrorCode_CopyProtected = 4,
        ErrorCode_InvalidVideoDisc = 5,
        /// <summary>The program's own code for a typed folder; the engine does not raise it.</summary>
        ErrorCode_DestinationCreateFailed = 6,
        ErrorCode_NoEnoughSpace = 7,
        ErrorCode_NoSpaceForPreConverting = 8,
        /// <summary>The destination can't be written, or writing failed, for another reason than permission or a full disk.</summary>
        ErrorCode_TargetCapacityExceeded = 9,
    }

    public enum TargetType
    {
        TargetType_All = 0,
        CloudTarget = 1,
        iOSTarget = 2,
        AndroidTarget = 3,
        BurnTarget = 4,
        LocalFolderTarget = 5,
    }

    public enum PreviewState
    {
        PreviewState_Playing = 0,
        PreviewState_Paused = 1,
        PreviewState_Stopped = 2,
    }

    public struct tagSIZE
    {
        public int cx;
        public int cy;
    }

    public interface IProgressDetail
    {
        /// <summary>Seconds left, from the rate so far.</summary>
        int EstimatedDuration { get; }
    }

    public interface BrowseOptions
    {
    }

    public class BrowseOptionsClass : BrowseOptions
    {
    }

    // Album matches. The stand-in has no lookup service, so it never produces any.
    public interface IDiskInfos : IEnumerable
    {
        int Count { get; }
    }

    public interface IDiskInfo
    {
        string AlbumName { get; }
        int AlbumYear { get; }
        string AlbumArtist { get; }
        IEnumerable Tracks { get; }
    }

    public interface ITrackInfo
    {
        int Number { get; }
        string title { get; }
        string Artist { get; }
    }

    public delegate void SourceDetectedEventHandler(SourceType type, int flags);
    public delegate void SourceItemEventHandler(D2DSourceItem item, int finalCount);
    public delegate void ProgressEventHandler(float progress, IProgressDetail detail);
    public delegate void FatalErrorEventHandler(ErrorCode errorCode);
    public delegate void MetadataArrivalEventHandler();
    public delegate void MetadataMismatchEventHandler(IDiskInfos matches);
    public delegate void MetadataNoMatchEventHandler();
    public delegate void MetadataQueryStartEventHandler();
    public delegate void TargetChangedEventHandler(bool added, D2DTarget target);
}
