// Stand-in for the maker's licence library (Ellemex.License): always refuses; see README.
// Every limitation is 0, the copy is an expired demo, no other application is offered and no
// advertising dialog is shown. Nothing turns it into a paid licence.
using System;
using System.Globalization;

namespace Ellemex.License
{
    public enum EllemexApplicationId
    {
        _NA_RECODE_2015,
        _NA_RECODE_2016,
        _NA_RECODE_2017,
        Disc2Device
    }

    public enum EllemexApplicationVariant
    {
        _NAV_None
    }

    public enum EnumApplicationState
    {
        _EAS_Demo,
        _EAS_Demo_Near_Expired
    }

    public enum EnumLicenseLimitationState
    {
        _ELLS_Farbic,
        _ELLS_Expired
    }

    // Callers also pass the ints 1 (consume), 2 (check only) and 34 (advertise, check only).
    [Flags]
    public enum GetLimitation_Flag
    {
        _GLF_Consume = 1,
        _GLF_ConsumeNothing = 2,
        _GLF_Advertize = 32
    }

    public enum LicenseLimitationId
    {
        Invalid,
        ELLEMEX_D2D_EXTERN_TRACK,
        AC3CodecLimitation,
        DivXCodecLimitation,
        H264CodecLimitation,
        MPEG2CodecLimitation,
        MPEG4ASPCodecLimitation,
        MPEG4SPCodecLimitation,
        EmbedResolutionControlMsgTypes,
        UnlicensedProductGracenoteAlbumtitleAccess,
        BDVideoExport,
        AVCHDtoDVD
    }

    public enum WebLinkId
    {
        None
    }

    public enum EllemexAdverSessionMode
    {
        EllemexAdverSessionWizard = 0,
        ShowIfAvailable = 1
    }

    // A caller also compares with (DisplayMessagesResult)3; the stand-in only answers NoAdShown.
    public enum DisplayMessagesResult
    {
        NoAdShown = 0,
        ExitNow = 1
    }

    public enum AdvertisingType
    {
        ELLEMEX_PRODUCT_ADVER,
        ELLEMEX_FEATURE_ADVER,
        PATENT_ACTIVATION_DIALOG,
        PATENT_ACTIVATION_EXIT_DIALOG,
        ELLEMEX_DEMO_EXPIRED
    }

    public struct LimitationEvent
    {
        public AdvertisingType adverType;
        public string hLimName;
        public LicenseLimitationId limId;
        public DateTime expDate;
        public int eventId;
    }

    public interface IApplicationLicense
    {
        int GetLimitation(LicenseLimitationId id, GetLimitation_Flag flag);
        EnumApplicationState GetState(CultureInfo culture);
        void GetApplicationState(EllemexApplicationId id, EllemexApplicationVariant variant, ref EnumLicenseLimitationState state);
        string GetProductName();
    }

    public interface IEllemexApplication
    {
        bool CheckAndDisplayApplication(EllemexApplicationId id, IntPtr parentWindow, object arg1, object arg2, WebLinkId webLink);
    }

    public interface IAdvertisingSession : IDisposable
    {
        IntPtr ParentWindow { get; set; }
        LimitationEvent[] GetEventList();
        void RemoveEvent(int eventId);
        void ResetSession();
        void DisplayMessagesEx(ref DisplayMessagesResult result, string replacementForPlaceHolder);
    }

    internal sealed class RefusingLicense : IApplicationLicense
    {
        public int GetLimitation(LicenseLimitationId id, GetLimitation_Flag flag) => 0;

        public EnumApplicationState GetState(CultureInfo culture) => EnumApplicationState._EAS_Demo;

        public void GetApplicationState(EllemexApplicationId id, EllemexApplicationVariant variant, ref EnumLicenseLimitationState state)
        {
            state = EnumLicenseLimitationState._ELLS_Expired;
        }

        // No product is licensed.
        public string GetProductName() => string.Empty;
    }

    internal sealed class RefusingApplication : IEllemexApplication
    {
        public bool CheckAndDisplayApplication(EllemexApplicationId id, IntPtr parentWindow, object arg1, object arg2, WebLinkId webLink) => false;
    }

    // The refusing licence records no limitation events, so the list is always empty.
    public class CAdvertisingSessionAdapter : IAdvertisingSession
    {
        public CAdvertisingSessionAdapter(IntPtr parentWindow, string applicationName, EllemexAdverSessionMode mode)
        {
            ParentWindow = parentWindow;
        }

        public IntPtr ParentWindow { get; set; }

        public LimitationEvent[] GetEventList() => new LimitationEvent[0];

        public void RemoveEvent(int eventId) { }

        public void ResetSession() { }

        public void DisplayMessagesEx(ref DisplayMessagesResult result, string replacementForPlaceHolder)
        {
            result = DisplayMessagesResult.NoAdShown;
        }

        public void Dispose() { }
    }
}
