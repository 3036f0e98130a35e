/*
 * Base for scheduled jobs: Execute hands the task to TasksQueue, which records and queues it, and
 * a later call to Run wraps the subclass's SubExecute in TryCatch. TryCatch logs the start, end
 * and duration, and turns any exception into comment lines plus an Error status. It then runs the
 * Catch and Finally hooks and reports the outcome through TasksQueue.UpdateRegisteredTask. When
 * MaxOperationTime is positive, Run first starts a BackgroundWorker that polls the clock and
 * aborts the running thread once the limit passes.
 */
using System;
using System.ComponentModel;
using System.Text;
using Obravel.Scheduler.Common.Enums;
using Obravel.Logger;
using System.Threading;

namespace Obravel.Scheduler.Queue
{
    /// <summary>
    /// Ordering compares only Priority, while equality and hashing use only the type pair, so two
    /// tasks can compare as non-zero yet still be equal.
    /// </summary>
    public abstract class AbstractTask : IComparable<AbstractTask>, IComparable
    {
        public JobPriority Priority { get; private set; }
        public long RecordId { get; set; }
        /// <summary>
        /// Seconds; zero or less means Run starts no watcher.
        /// </summary>
        public int MaxOperationTime { get; set; }

        /// <summary>
        /// Set at the start of TryCatch and used only for the duration logged in its finally block.
        /// </summary>
        private DateTime _startTime;
        private BackgroundWorker _timeoutWorker;
        /// <summary>
        /// Holds lines from AddComment, including exception text; JobDescription appends it, so it
        /// reaches the job record on every add and update.
        /// </summary>
        protected readonly StringBuilder Comments;

        /// <summary>
        /// Does not run the task: it only registers it, and TasksQueue drops the call when its
        /// queue already contains a matching task.
        /// </summary>
        public void Execute()
        {
          TasksQueue.RegisterScheduledTask(this);
        }

        /// <summary>
        /// Calls SubExecute directly, with no watcher, exception handling, hooks or status update,
        /// so exceptions reach the caller.
        /// </summary>
        public void ExecuteForTest()
        {
            SubExecute();
        }

        public void Run()
        {
            // The watcher must start on this thread, because StartWatcher captures
            // Thread.CurrentThread as the thread to abort.
            if (MaxOperationTime > 0) StartWatcher();

            TryCatch(SubExecute);
        }

        private void StartWatcher()
        {
            var startTime = DateTime.UtcNow;
            _timeoutWorker = new BackgroundWorker()
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = false
            };
            _timeoutWorker.DoWork += bw_DoWork;
            _timeoutWorker.RunWorkerAsync(new object[] { startTime, this.MaxOperationTime, Thread.CurrentThread });
        }

        private void StopWatcher()
        {
            if (_timeoutWorker == null) return;

            _timeoutWorker.CancelAsync();
            _timeoutWorker = null;
        }

        /// <summary>
        /// Polls every 500 ms; with MaxOperationTime 30 started at time T, the first poll after
        /// T+30s aborts the thread and cancels the worker, so the next pass sees
        /// CancellationPending and ends the loop.
        /// </summary>
        private static void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            if (worker == null) return;

            while (true)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                var parameters = e.Argument as object[];
                if (parameters == null) break;

                var startTime = (DateTime)parameters[0];
                var operationTime = (int)parameters[1];
                var t = (Thread)parameters[2];

                if (startTime.AddSeconds(operationTime) < DateTime.UtcNow)
                {
                    t.Abort();
                    worker.CancelAsync();
                }

                Thread.Sleep(500);
            }
        }

        protected abstract void SubExecute();
        protected virtual void Catch() { }
        protected virtual void Finally() { }

        public abstract short GetJobType();
        public abstract short GetJobSubType();

        /// <summary>
        /// The defaults give Medium priority and no time limit.
        /// </summary>
        protected AbstractTask(JobPriority priority = JobPriority.Medium, int maxOperationTime = 0)
        {
            Priority = priority;
            MaxOperationTime = maxOperationTime;
            Comments = new StringBuilder();
        }

        private void TryCatch(Action action)
        {
            _startTime = DateTime.UtcNow;
            // Starts as Error so that only a normal return from action changes it to Completed.
            var status = JobStatus.Error;
            try
            {
                Log.i("Scheduler {0} - check start", this.GetType().Name);
                action();
                status = JobStatus.Completed;
                Log.i("Scheduler {0} - check end", this.GetType().Name);
            }
            catch (Exception e)
            {
                if (e is ThreadAbortException)
                    Thread.ResetAbort();
                Log.e("Logging error : {0}\r\n    {1}", GetType().FullName, e);
                // Stopped here so the watcher cannot abort the thread again while Catch runs; the
                // second call in finally then finds null and returns.
                this.StopWatcher();
                this.Catch();
                // The message and every Data value become comment lines, which JobDescription
                // carries into the update made in finally.
                this.AddComment(e.Message);
                foreach (var value in e.Data.Values)
                  AddComment(value.ToString());

                status = JobStatus.Error;
            }
            finally
            {
                Log.w("Scheduler {0} - {1}", this.GetType().Name, (DateTime.UtcNow - _startTime).ToString("c"));
                this.StopWatcher();
                this.Finally();
                // Runs after the Finally hook, so comments added there are saved too.
                TasksQueue.UpdateRegisteredTask(this, status);
            }
        }

        public override int GetHashCode()
        {
            // Same formula as TaskLibrary.GetKey: type 3 and subtype 5 give 3*65536+5 = 196613,
            // and because a short subtype spans 65536 values, each pair gets a distinct value.
            return (GetJobType() << 16) + GetJobSubType();
        }

        public int CompareTo(object obj)
        {
            var other = obj as AbstractTask;
            // A null or non-task argument returns -1, which places this task before it.
            if (other == null) return -1;
            // This is the difference of the enum values, so enum values 1 and 3 give -2.
            return (int)Priority - (int)other.Priority;
        }

        public int CompareTo(AbstractTask other)
        {
            if (other == null) return -1;
            return (int)Priority - (int)other.Priority;
        }

        public override bool Equals(object obj)
        {
            var other = obj as AbstractTask;
            if (other == null) return false;
            return GetJobType() == other.GetJobType() && GetJobSubType() == other.GetJobSubType();
        }

      public void AddComment(string comments)
      {
        this.Comments.AppendLine(comments);
      }

        /// <summary>
        /// The job type number is followed directly by the comment text, so type 7 with one comment
        /// "done" gives "7done" plus a newline.
        /// </summary>
        public virtual string JobDescription
        {
          get { return GetJobType().ToString() + Comments; }
        }
    }
}
