namespace Obravel.Scheduler.Common.Enums
{
    /// <summary>
    /// How urgent a job is. Lower values sort first, so the queue hands out High first.
    /// </summary>
    public enum JobPriority
    {
        High,
        Medium,
        Low
    }
}
