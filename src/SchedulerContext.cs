using System;
using Microsoft.EntityFrameworkCore;
using Obravel.Scheduler.DAL.Models;

namespace Obravel.Scheduler.DAL
{
    /// <summary>
    /// The job table in PostgreSQL, reached through the connection string in the SCHEDULER_DB
    /// environment variable. The first context of a process creates the table where it is missing.
    /// </summary>
    public class SchedulerContext : DbContext
    {
        private static bool _created;

        public DbSet<Job> Jobs { get; set; }

        public static SchedulerContext Create()
        {
            var dbCtx = new SchedulerContext();
            if (!_created)
            {
                dbCtx.Database.EnsureCreated();
                _created = true;
            }
            return dbCtx;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(Environment.GetEnvironmentVariable("SCHEDULER_DB"));
        }
    }
}
