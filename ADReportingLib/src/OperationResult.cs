/*
 * Carries a run's outcome; Success stays false unless set.
 */
namespace ADReportingLib
{
    public class OperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
