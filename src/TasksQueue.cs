/*
 * Keeps the in-memory queue of pending tasks in step with the job table. On first use it reloads
 * every Pending job record and rebuilds its task through TaskLibrary. After that, AddTask saves a
 * new record before queuing, GetTask marks the head ExecutionStarted before removing it, and
 * UpdateTask writes the final status that AbstractTask reports. Static and instance operations all
 * lock the same LockThis object, so queue access and database writes are serialized with each
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obravel.Scheduler.Common.Enums;
using Obravel.Scheduler.DAL;
using Obravel.Scheduler.DAL.Models;
using Obravel.Scheduler.DAL.Services;
using Obravel.Logger;

namespace Obravel.Scheduler.Queue
{
    public class TasksQueue
    {
        static TasksQueue()
        {
            InitInstance();
        }

        public static TasksQueue Instance
        {
            get
            {
                // InitInstance logs and swallows constructor failures such as a database error,
                // leaving _instance null, so this getter retries on each access until construction
                // succeeds.
                if (_instance == null)
                    InitInstance();

                return _instance;
            }
        }

        private readonly PriorityQueue<AbstractTask> _pendingTasks;
        private static volatile TasksQueue _instance;
        private static readonly object LockThis = new object();

        private static void InitInstance()
        {
            try
            {
                if (_instance == null)
                    lock (LockThis)
                    {
                        if (_instance == null)
                            _instance = new TasksQueue();
                    }
            }
            catch (Exception e)
            {
                Log.e(e);
            }
        }

        private TasksQueue()
        {
            using (var dbCtx = SchedulerContext.Create())
            {
                _pendingTasks = new PriorityQueue<AbstractTask>();

                Log.i("Load from job table");
                var pendingList = JobService.GetJobsWithStatus(JobStatus.Pending, dbCtx).ToList();
                Log.i("Loaded {0} jobs, count={1}", JobStatus.Pending, pendingList.Count);

                Log.i("Initialize queue");
                foreach (var job in pendingList)
                {
                    // A rebuilt task gets whatever priority and time limit its parameterless
                    // constructor sets, since only RecordId is copied from the record.
                    var task = TaskLibrary.Instance.Get(job.Type, job.SubType);
                    if (task == null)
                    {
                        Log.e("Can't instantiate task by: type={0}, subType={1}", job.Type, job.SubType);
                        continue;
                    }

                    task.RecordId = job.Id;
                    _pendingTasks.Enqueue(task);
                }

                Log.i("Queue Initialized");
            }
        }

        private void AddTask(AbstractTask task)
        {
            lock (LockThis)
            {
                using (var dbCtx = SchedulerContext.Create())
                {
                    // A task the queue already reports as contained stops the add before any
                    // record is written.
                    if (this._pendingTasks.Contains(task)) return;

                    var taskResult = JobService.AddJob(
                            task.GetJobType(),
                            task.GetJobSubType(),
                            task.JobDescription,
                            task.Priority, dbCtx);
                    dbCtx.SaveChanges();
                    // The record Id exists only after SaveChanges, so the task is queued only
                    // once its record is saved.
                    task.RecordId = taskResult.Id;
                    _pendingTasks.Enqueue(task);
                }
            }
        }

        private static void UpdateTask(AbstractTask task, JobStatus status)
        {
            lock (LockThis)
            {
                using (var dbCtx = SchedulerContext.Create())
                {
                    JobService.UpdateJob(
                        task.RecordId, status, null, DateTime.UtcNow, task.JobDescription, dbCtx);
                    dbCtx.SaveChanges();                    
                }
            }
        }

        public AbstractTask GetTask()
        {
            lock (LockThis)
            {
                // The head is read here but removed only after the ExecutionStarted update is
                // saved, so a failing database call leaves the task queued.
                var task = _pendingTasks.First();
                using (var dbCtx = SchedulerContext.Create())
                {
                    JobService.UpdateJob(task.RecordId, JobStatus.ExecutionStarted, DateTime.UtcNow, null, null, dbCtx);
                    dbCtx.SaveChanges();
                }
                _pendingTasks.Dequeue();
                return task;
            }
        }

        public bool HasTasks
        {
            get
            {
                lock (LockThis)
                {
                    return _pendingTasks.Count() > 0;
                }
            }
        }

        /// <summary>
        /// Entry point used by AbstractTask.Execute.
        /// </summary>
        public static void RegisterScheduledTask(AbstractTask task)
        {
            Instance.AddTask(task);
        }

        /// <summary>
        /// Called from the finally block of AbstractTask.TryCatch with the run's outcome.
        /// </summary>
        public static void UpdateRegisteredTask(AbstractTask task, JobStatus status)
        {
            UpdateTask(task, status);
        }
    }
}
