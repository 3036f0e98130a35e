using System;
using System.Linq;
using Obravel.Scheduler.Common.Enums;
using Obravel.Scheduler.DAL.Models;

namespace Obravel.Scheduler.DAL.Services
{
    /// <summary>
    /// Reads and changes job records; the caller writes the changes with SaveChanges.
    /// </summary>
    public static class JobService
    {
        public static IQueryable<Job> GetJobsWithStatus(JobStatus status, SchedulerContext dbCtx)
        {
            return dbCtx.Jobs.Where(j => j.Status == status).OrderBy(j => j.Id);
        }

        public static Job AddJob(short type, short subType, string description, JobPriority priority, SchedulerContext dbCtx)
        {
            var job = new Job
            {
                Type = type,
                SubType = subType,
                Description = description,
                Priority = priority,
                Status = JobStatus.Pending
            };
            dbCtx.Jobs.Add(job);
            return job;
        }

        /// <summary>
        /// Sets the status, and the times and description only where they are given.
        /// </summary>
        public static void UpdateJob(long id, JobStatus status, DateTime? startTime, DateTime? endTime, string description, SchedulerContext dbCtx)
        {
            var job = dbCtx.Jobs.Find(id);
            job.Status = status;
            if (startTime.HasValue) job.StartTime = startTime;
            if (endTime.HasValue) job.EndTime = endTime;
            if (description != null) job.Description = description;
        }
    }
}
