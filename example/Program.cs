/*
 * Defines three sample tasks that share job type 1 with subtypes 1 to 3 and runs them end to end.
 * Main registers each pair with the task library, queues one instance of each with Execute, and
 * drains the shared queue, calling Run on each task it hands out. It then reloads each task's job
 * record by RecordId and prints the record's priority, status, times and description.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obravel.Scheduler.Common.Enums;
using Obravel.Scheduler.DAL;
using Obravel.Scheduler.Queue;

namespace Example
{
    /// <summary>
    /// Succeeds and leaves a comment in its record.
    /// </summary>
    public class GreetTask : AbstractTask
    {
        public GreetTask() : base(JobPriority.Low)
        {
        }

        protected override void SubExecute()
        {
            AddComment("Hello from the queue");
        }

        public override short GetJobType() { return 1; }
        public override short GetJobSubType() { return 1; }
    }

    /// <summary>
    /// Throws, so its record ends in Error.
    /// </summary>
    public class FailTask : AbstractTask
    {
        protected override void SubExecute()
        {
            throw new InvalidOperationException("The report source is missing");
        }

        public override short GetJobType() { return 1; }
        public override short GetJobSubType() { return 2; }
    }

    /// <summary>
    /// Overruns its one-second limit and is aborted.
    /// </summary>
    public class SlowTask : AbstractTask
    {
        /// <summary>
        /// The second argument is the one-second limit that the five-second sleep in the body
        /// overruns.
        /// </summary>
        public SlowTask() : base(JobPriority.High, 1)
        {
        }

        protected override void SubExecute()
        {
            Thread.Sleep(5000);
        }

        public override short GetJobType() { return 1; }
        public override short GetJobSubType() { return 3; }
    }

    /// <summary>
    /// Registers the tasks, queues them, runs them in priority order and prints their records.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Each pair here matches what that task's GetJobType and GetJobSubType return.
            TaskLibrary.Instance.Add<GreetTask>(1, 1);
            TaskLibrary.Instance.Add<FailTask>(1, 2);
            TaskLibrary.Instance.Add<SlowTask>(1, 3);

            new GreetTask().Execute();
            new FailTask().Execute();
            new SlowTask().Execute();

            var done = new List<AbstractTask>();
            // Tasks leave in the queue's order, not the order of the Execute calls, and done keeps
            // that order for the printout.
            while (TasksQueue.Instance.HasTasks)
            {
                var task = TasksQueue.Instance.GetTask();
                task.Run();
                done.Add(task);
            }

            using (var dbCtx = SchedulerContext.Create())
            {
                foreach (var task in done)
                {
                    // A fresh context reads the status and times that Run stored.
                    var job = dbCtx.Jobs.Find(task.RecordId);
                    // Trim drops the line break that ends each comment in the description.
                    Console.WriteLine("{0} #{1} {2}: {3}, {4:u} to {5:u}, \"{6}\"", task.GetType().Name, job.Id,
                        job.Priority, job.Status, job.StartTime, job.EndTime, job.Description.Trim());
                }
            }
        }
    }
}
