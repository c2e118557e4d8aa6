// Stand-in for the host SDK's background task types and its data-access helper: the host cannot be
// had, so a task runs on a plain BackgroundWorker with the status, progress, messages and commands
// the add-in sets, and the helper answers for the stand-in's table files.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using MapInfo.Data;
using MapInfo.Engine;
using MapInfo.Types;
using MapInfo.Types.Data;

namespace MapInfo.AddIns.Common
{
    public enum TableOperations
    {
        None,
        ReadOnly,
        Read,
        ReadMemory,
        Write,
        ReadWrite
    }

    /// <summary>
    /// The stand-in shows no message times, so the time is not kept.
    /// </summary>
    public class TaskMessage
    {
        public TaskMessage(string message, DateTime time, MessageSeverity severity)
        {
            Message = message;
            Severity = severity;
        }

        public string Message { get; }

        public MessageSeverity Severity { get; }
    }

    /// <summary>
    /// A command the host shows on a task while the task's status is one of CommandVisibility.
    /// </summary>
    public class TaskCommand
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Image { get; set; }

        public ICommand Command { get; set; }

        public object CommandParameter { get; set; }

        public List<MapInfo.Types.TaskStatus> CommandVisibility { get; set; }
    }

    /// <summary>
    /// A background task: the host starts it on a BackgroundWorker, and pause, resume and cancel
    /// only set the status and the cancel flag for the task's own work to heed.
    /// </summary>
    public abstract class TaskBase : IDisposable
    {
        protected List<TaskMessage> _messages = new List<TaskMessage>();
        private readonly ManualResetEventSlim _completed = new ManualResetEventSlim(false);
        private BackgroundWorker _worker;

        public string Name { get; set; }

        public string Description { get; set; }

        public string Image { get; set; }

        public bool IsCancellationSupported { get; set; }

        public bool IsReRunnable { get; set; }

        public bool IsPauseSupported { get; set; }

        public int CurrentProgress { get; set; }

        public string ProgressMessage { get; set; }

        public int Total { get; set; }

        public MapInfo.Types.TaskStatus CurrentStatus { get; set; }

        public bool IsCancelationPending { get; private set; }

        public List<TaskCommand> TaskCommands { get; } = new List<TaskCommand>();

        /// <summary>
        /// A copy. The worker adds to _messages without a lock, so this reads by index up to the count
        /// seen (the list only grows) and skips a slot not yet filled.
        /// </summary>
        public IReadOnlyList<TaskMessage> Messages
        {
            get
            {
                var copy = new List<TaskMessage>();
                for (int i = 0, count = _messages.Count; i < count; i++)
                {
                    if (_messages[i] != null)
                        copy.Add(_messages[i]);
                }
                return copy;
            }
        }

        public virtual void worker_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        protected virtual void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                _messages.Add(new TaskMessage(e.Error.Message, DateTime.Now, MessageSeverity.Error));
                CurrentStatus = MapInfo.Types.TaskStatus.Failed;
            }
            else if (IsCancelationPending)
            {
                CurrentStatus = MapInfo.Types.TaskStatus.Cancelled;
            }
        }

        public virtual void CancelAsync()
        {
            IsCancelationPending = true;
            _worker?.CancelAsync();
        }

        public virtual void PauseAsync()
        {
            CurrentStatus = MapInfo.Types.TaskStatus.Suspended;
        }

        public virtual void ResumeAsync()
        {
            CurrentStatus = MapInfo.Types.TaskStatus.Running;
        }

        /// <summary>
        /// True once the whole completion, the task's override included, has returned.
        /// </summary>
        public bool Wait(int millisecondsTimeout)
        {
            return _completed.Wait(millisecondsTimeout);
        }

        /// <summary>
        /// The completion runs on the thread pool, not on a caller's context that nobody pumps; an
        /// exception from it is recorded, as there is no host to show it.
        /// </summary>
        internal void Start()
        {
            _worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            _worker.DoWork += worker_DoWork;
            _worker.RunWorkerCompleted += (sender, e) =>
            {
                try
                {
                    worker_RunWorkerCompleted(sender, e);
                }
                catch (Exception ex)
                {
                    _messages.Add(new TaskMessage(ex.Message, DateTime.Now, MessageSeverity.Error));
                }
                finally
                {
                    _completed.Set();
                }
            };
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            try
            {
                _worker.RunWorkerAsync();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                _worker?.Dispose();
        }
    }

    /// <summary>
    /// What the data-access library can do with a host table, answered for the stand-in's files.
    /// </summary>
    public static class MapInfoDataAccessLibraryHelper
    {
        /// <summary>
        /// Write for a table file, Read for a !readonly one; false (None) for a query table or a
        /// missing file, which the library cannot open on its own.
        /// </summary>
        public static bool GetTableOpenCapabilities(ITable table, out TableOperations operations)
        {
            operations = TableOperations.None;
            if (table.TableType == MapInfo.Types.Data.TableType.Query || !File.Exists(table.FullPath))
                return false;
            operations = TableFile.Load(table.FullPath).ReadOnly ? TableOperations.Read : TableOperations.Write;
            return true;
        }

        /// <summary>
        /// The first base table with a transaction, under its own alias, showing only the query's rows:
        /// select * gives those rows and updates reach the base table's transaction file.
        /// </summary>
        public static Table GetResultSet(Tuple<string[], int[]> queryTableInfo)
        {
            return Session.Current.Catalog.Open(queryTableInfo.Item1[0], "Selection", true, queryTableInfo.Item2);
        }

        public static void DropTableTransactionFiles(string tablePath)
        {
            File.Delete(TableFile.TransactionPath(tablePath));
        }
    }
}
