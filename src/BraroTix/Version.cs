namespace BraroTix {
    public static class Version {
        public const int Major = 18;
        public const int Minor = 0;
        public const int Branch = 1;
        public const int Build = 12;
        public const string VersionString = "18.0.1.12";
    }
}
