using System;
using Obravel.Scheduler.Common.Enums;

namespace Obravel.Scheduler.DAL.Models
{
    /// <summary>
    /// One record of the job table: a queued task and, once run, its outcome.
    /// </summary>
    public class Job
    {
        public long Id { get; set; }
        public short Type { get; set; }
        public short SubType { get; set; }
        public string Description { get; set; }
        public JobPriority Priority { get; set; }
        public JobStatus Status { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }
}
