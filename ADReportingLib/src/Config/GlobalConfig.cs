namespace ADReportingLib.Config
{
    public static class GlobalConfig
    {
        public const string ServiceNameShort = "ADToolkitService";

        /// <summary>
        /// Sortable ISO 8601 ("s"): written with the invariant culture, so DateTime.TryParse
        /// reads it back in any culture.
        /// </summary>
        public const string SchedulerDateTimeFormat = "s";
    }
}
