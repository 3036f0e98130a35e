/*
 * xUnit tests of the task queue and library against a live job table reached through SCHEDULER_DB.
 * Parallel runs are disabled because every test shares the singleton TasksQueue and TaskLibrary
 * and the same table. Probe is a type-7 task whose body each test sets. RestoreFixture seeds
 * Pending records before the queue is first touched. The test constructor drains the queue, and
 * the tests then check the record after Execute, GetTask and Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Obravel.Scheduler.Common.Enums;
using Obravel.Scheduler.DAL;
using Obravel.Scheduler.DAL.Models;
using Obravel.Scheduler.DAL.Services;
using Obravel.Scheduler.Queue;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A caller's task of type 7: its body is set by each test, and its hooks leave comments.
    /// </summary>
    public class Probe : AbstractTask
    {
        private readonly short _subType;
        /// <summary>
        /// Defaults to a no-op, so a Probe with no body set still runs to completion.
        /// </summary>
        public Action Body = () => { };

        /// <summary>
        /// Subtype 0 matches the pair (7, 0) that RestoreFixture registers and seeds.
        /// </summary>
        public Probe() : this(0)
        {
        }

        public Probe(short subType, JobPriority priority = JobPriority.Medium, int maxOperationTime = 0)
            : base(priority, maxOperationTime)
        {
            _subType = subType;
        }

        protected override void SubExecute() { Body(); }
        /// <summary>
        /// The tests expect this comment to come before the exception's message and data in the
        /// description.
        /// </summary>
        protected override void Catch() { AddComment("caught"); }
        protected override void Finally() { AddComment("finally"); }
        public override short GetJobType() { return 7; }
        /// <summary>
        /// Tests give each task a different subtype when several must be queued together, because
        /// Execute drops a task whose pair is already queued.
        /// </summary>
        public override short GetJobSubType() { return _subType; }
    }

    /// <summary>
    /// Empties the job table and leaves two Pending records, one of them of an unregistered pair,
    /// before the queue's first use restores them; keeps what the restore queued.
    /// </summary>
    public class RestoreFixture
    {
        public readonly long RestoredId;
        public readonly long UnregisteredId;
        public readonly List<AbstractTask> Restored = new List<AbstractTask>();

        public RestoreFixture()
        {
            // The fixture is built once for the class, so this pair is registered once;
            // registering it a second time throws ArgumentException.
            TaskLibrary.Instance.Add<Probe>(7, 0);
            using (var dbCtx = SchedulerContext.Create())
            {
                // Clearing the whole table leaves the two records below as the only Pending ones
                // to restore.
                dbCtx.Jobs.RemoveRange(dbCtx.Jobs);
                var restored = JobService.AddJob(7, 0, "7", JobPriority.Medium, dbCtx);
                // Subtype 99 is never registered, so the restore has no task to build for it and
                // the record should stay Pending.
                var unregistered = JobService.AddJob(7, 99, "7", JobPriority.Medium, dbCtx);
                // SaveChanges assigns the Ids that are read just after.
                dbCtx.SaveChanges();
                RestoredId = restored.Id;
                UnregisteredId = unregistered.Id;
            }
            // This is the queue's first use in the fixture, so whatever it restored is drained
            // here and kept for the restore test.
            while (TasksQueue.Instance.HasTasks)
                Restored.Add(TasksQueue.Instance.GetTask());
        }
    }

    /// <summary>
    /// The jobs of the queue against the job table; each test starts with the queue empty.
    /// </summary>
    public class QueueTests : IClassFixture<RestoreFixture>
    {
        private static readonly string NL = Environment.NewLine;
        private readonly RestoreFixture _fixture;

        public QueueTests(RestoreFixture fixture)
        {
            _fixture = fixture;
            // Draining also lets the tests reuse subtype 1, since a pair left queued by an earlier
            // test would make Execute drop the new task as a duplicate.
            while (TasksQueue.Instance.HasTasks)
                TasksQueue.Instance.GetTask();
        }

        private static Job Record(long id)
        {
            // A new context per read returns what is saved, not entities tracked elsewhere.
            using (var dbCtx = SchedulerContext.Create())
            {
                return dbCtx.Jobs.Find(id);
            }
        }

        private static void ThrowsWhileTheTableIsUnreachable(Action action)
        {
            var connection = Environment.GetEnvironmentVariable("SCHEDULER_DB");
            // SchedulerContext reads the variable each time a context is configured, so pointing
            // the connection at port 1 makes every new context fail until the finally block puts
            // the old string back.
            Environment.SetEnvironmentVariable("SCHEDULER_DB", connection + ";Port=1");
            try
            {
                Assert.ThrowsAny<Exception>(action);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SCHEDULER_DB", connection);
            }
        }

        private static Job TakeAndRun(Probe task)
        {
            task.Execute();
            // The queue is empty on entry, so the task just queued must be the one handed out.
            Assert.Same(task, TasksQueue.Instance.GetTask());
            task.Run();
            return Record(task.RecordId);
        }

        [Fact]
        public void LibraryBuildsAFreshInstanceOfARegisteredPair()
        {
            TaskLibrary.Instance.Add<Probe>(8, 1);
            var task = TaskLibrary.Instance.Get(8, 1);
            Assert.IsType<Probe>(task);
            // Get builds a new instance on each call; a pair that was never registered gives null.
            Assert.NotSame(task, TaskLibrary.Instance.Get(8, 1));
            Assert.Null(TaskLibrary.Instance.Get(8, 2));
            Assert.Throws<ArgumentException>(() => TaskLibrary.Instance.Add<Probe>(8, 1));
        }

        [Fact]
        public void ExecuteAddsAPendingRecordAndDropsADuplicateUntilTaken()
        {
            var task = new Probe(1, JobPriority.Low);
            task.AddComment("queued");
            task.Execute();
            var job = Record(task.RecordId);
            // The record starts with description "7", followed by the comment added before Execute
            // and a line break.
            Assert.Equal(new object[] { JobStatus.Pending, (short)7, (short)1, "7queued" + NL, JobPriority.Low },
                new object[] { job.Status, job.Type, job.SubType, job.Description, job.Priority });

            var duplicate = new Probe(1);
            duplicate.Execute();
            // A RecordId of 0 means no record was written for the duplicate of the queued pair (7,
            // 1).
            Assert.Equal(0, duplicate.RecordId);
            Assert.Same(task, TasksQueue.Instance.GetTask());
            Assert.False(TasksQueue.Instance.HasTasks);
            // Once the first task is taken, the same pair can be queued again.
            duplicate.Execute();
            Assert.NotEqual(0, duplicate.RecordId);

            var unsaved = new Probe(2);
            // A failed Execute must not leave the task counted as queued, so the second call
            // succeeds.
            ThrowsWhileTheTableIsUnreachable(unsaved.Execute);
            unsaved.Execute();
            Assert.NotEqual(0, unsaved.RecordId);
        }

        [Fact]
        public void GetTaskHandsOutByPriorityThenQueueOrderAndStampsTheStart()
        {
            var low = new Probe(1, JobPriority.Low);
            var firstMedium = new Probe(2);
            var high = new Probe(3, JobPriority.High);
            var secondMedium = new Probe(4);
            foreach (var task in new[] { low, firstMedium, high, secondMedium })
                task.Execute();

            var taken = new List<short>();
            while (TasksQueue.Instance.HasTasks)
                taken.Add(TasksQueue.Instance.GetTask().GetJobSubType());
            // High comes first, then the two Medium tasks in the order they were queued, then Low:
            // subtypes 3, 2, 4, 1.
            Assert.Equal(new short[] { 3, 2, 4, 1 }, taken);
            var job = Record(high.RecordId);
            Assert.Equal(JobStatus.ExecutionStarted, job.Status);
            Assert.NotNull(job.StartTime);

            low.Execute();
            // A GetTask that fails while the table is unreachable must keep the task, so the next
            // call still hands out low.
            ThrowsWhileTheTableIsUnreachable(() => TasksQueue.Instance.GetTask());
            Assert.Same(low, TasksQueue.Instance.GetTask());
        }

        [Fact]
        public void RunRecordsCompletedWithTheEndTimeAndComments()
        {
            var task = new Probe(1);
            task.Body = () => task.AddComment("done");
            var job = TakeAndRun(task);
            Assert.Equal(JobStatus.Completed, job.Status);
            Assert.NotNull(job.EndTime);
            // The record holds the "7" prefix, then the body's comment, then the Finally hook's
            // comment, each ending in a line break.
            Assert.Equal("7done" + NL + "finally" + NL, job.Description);
        }

        [Fact]
        public void RunRecordsErrorWithTheMessageAndDataAfterCatch()
        {
            var task = new Probe(1);
            task.Body = () =>
            {
                var e = new InvalidOperationException("broken");
                e.Data["code"] = "E42";
                throw e;
            };
            var job = TakeAndRun(task);
            Assert.Equal(JobStatus.Error, job.Status);
            // The expected order is the Catch hook's comment, the exception message, each Data
            // value, and finally the Finally hook's comment.
            Assert.Equal("7caught" + NL + "broken" + NL + "E42" + NL + "finally" + NL, job.Description);
        }

        [Fact]
        public void TimeLimitAbortsTheBodyAndRecordsError()
        {
            var task = new Probe(1, JobPriority.Medium, 1) { Body = () => Thread.Sleep(10000) };
            var watch = Stopwatch.StartNew();
            var job = TakeAndRun(task);
            // The one-second limit stops the ten-second body early; an upper bound of 5 seconds
            // shows Run did not wait for the sleep to finish.
            Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 5);
            Assert.Equal(JobStatus.Error, job.Status);
            Assert.Contains("aborted", job.Description);
        }

        [Fact]
        public void StartRestoresRegisteredPendingRecordsAndSkipsUnknownPairs()
        {
            // Only the registered pair (7, 0) comes back as a task, and it carries the seeded
            // record's Id.
            var task = Assert.Single(_fixture.Restored);
            Assert.IsType<Probe>(task);
            Assert.Equal(_fixture.RestoredId, task.RecordId);
            Assert.Equal(JobStatus.Pending, Record(_fixture.UnregisteredId).Status);
        }

        [Fact]
        public void ExecuteForTestRunsTheBodyAloneWithNoRecordOrLimit()
        {
            var ran = false;
            // The 1.6-second sleep outlasts the one-second limit, so ran being set shows that no
            // limit applied.
            var task = new Probe(1, JobPriority.Medium, 1) { Body = () => { Thread.Sleep(1600); ran = true; } };
            task.ExecuteForTest();
            Assert.True(ran);
            Assert.Equal(0, task.RecordId);
            Assert.False(TasksQueue.Instance.HasTasks);
        }
    }
}
