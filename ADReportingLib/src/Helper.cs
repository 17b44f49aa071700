using System;

namespace ADReportingLib
{
    public static class Helper
    {
        /// <summary>
        /// The text logged for an exception: type, message, inner exceptions and stack trace.
        /// </summary>
        public static string GetExceptionDetails(Exception ex)
        {
            return ex.ToString();
        }
    }
}
