namespace Disc2Device.Converters {
    public enum TimeSpanMode {
        Minutes = 0,
        Hours = 1,
    }
}
