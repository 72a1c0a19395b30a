namespace Disc2Device {
    public enum DiscToDeviceStep {
        [Excluded]
        WaitForSource = 0,
        [LocalizableDescription("idsSelectDestTitle")]
        SelectDestination = 1,
        [LocalizableDescription("idsSelectCntTitle")]
        SelectContent = 2,
    }
}
