namespace Obravel.Scheduler.Common.Enums
{
    /// <summary>
    /// Where a job record stands: queued, taken, or finished with its outcome.
    /// </summary>
    public enum JobStatus
    {
        Pending,
        ExecutionStarted,
        Completed,
        Error
    }
}
