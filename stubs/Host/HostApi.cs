// Stand-in for the host application SDK's interface to add-ins and its small helper types: the
// host is a whole GIS application that cannot be had, so these carry only what the add-in uses.
// No WPF type appears here, so everything loads under Mono.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using MapInfo.AddIns.Common;
using MapInfo.MiPro.MiLiApiClient;
using MapInfo.Types.Data;

namespace MapInfo.Types
{
    /// <summary>
    /// The host as an add-in sees it. MapInfoProHost is the stand-in.
    /// </summary>
    public interface IMapInfoPro
    {
        ICatalog Catalog { get; }

        IntPtr MainHwnd { get; }

        IBackgroundTaskManager BackgroundTasks { get; }

        string EvalMapBasicCommand(string command);

        void RunMapBasicCommand(string command, bool interactive);

        void OpenHelp(int helpId);

        string GetPreferencePath(MapBasic.PreferencePath path);

        string GetLiApiAccessToken(IntPtr parentWindow);

        LiApiSubscriptionInfo GetLiApiSubscriptionInfo(IntPtr parentWindow);

        void SaveCopyToNativeX(ITable table, string path, string charSet, string password);

        /// <summary>
        /// Item1: the base tables' paths; Item2: the base table's row ids of the query's rows.
        /// </summary>
        Tuple<string[], int[]> GetQueryTableInfo(string alias);

        void AddCommand(string caption, ICommand command);

        /// <summary>
        /// The view is an object so that no WPF type appears in the interface.
        /// </summary>
        IWindowInfo DockWindow(object view, string caption);

        event EventHandler<TableEventArgs> TableOpened;

        event EventHandler<TableEventArgs> TableClosed;

        event EventHandler<TableEventArgs> TableRenamed;

        event EventHandler<TableEventArgs> TableSelectionChanged;

        event EventHandler<LiApiCredentialsEventArgs> LiApiCredentialsChanged;
    }

    public interface IBackgroundTaskManager
    {
        /// <summary>
        /// Runs the task on its BackgroundWorker.
        /// </summary>
        void AddTask(TaskBase task);
    }

    public interface IWindowInfo
    {
        void Close();

        event EventHandler Closed;
    }

    public class TableEventArgs : EventArgs
    {
        public TableEventArgs(string alias, string oldAlias = null, long selectedRowCount = 0)
        {
            Alias = alias;
            OldAlias = oldAlias;
            SelectedRowCount = selectedRowCount;
        }

        public string Alias { get; }

        public string OldAlias { get; }

        public long SelectedRowCount { get; }
    }

    public class LiApiSubscriptionInfo
    {
        public string Email { get; set; }

        public double? CreditsRemaining { get; set; }
    }

    public enum TaskStatus
    {
        Queued,
        Running,
        Suspended,
        Completed,
        Cancelled,
        Failed
    }

    public enum MessageSeverity
    {
        Information,
        Error
    }

    public static class CommandAdapters
    {
        /// <summary>
        /// The stand-in has no separate contract side, so the command is handed on as it is.
        /// </summary>
        public static ICommand ViewToContractAdapter(ICommand command)
        {
            return command;
        }
    }
}

namespace MapInfo.Types.MapBasic
{
    public enum PreferencePath
    {
        MI_PREF_TABLEPATH
    }
}

namespace MapInfo.Types.AddInBase
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public DelegateCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public static class DispatchService
    {
        /// <summary>
        /// Runs the action through the host's UI dispatcher, which runs it at once in the caller.
        /// </summary>
        public static void Dispatch(Action action)
        {
            MapInfoProAddInBase.Ui.Dispatcher.Invoke(action);
        }
    }

    public class WindowWrapper : System.Windows.Forms.IWin32Window
    {
        public WindowWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}

namespace MapInfo.Types.AddInBase.BackgroundTasks
{
    /// <summary>
    /// Keeps the add-in's small background jobs, as the host tracks them.
    /// </summary>
    public static class BackgroundTaskList
    {
        private static readonly List<System.Threading.Tasks.Task> _tasks = new List<System.Threading.Tasks.Task>();

        public static void Add(System.Threading.Tasks.Task task)
        {
            lock (_tasks)
            {
                _tasks.Add(task);
            }
        }
    }
}
