// Stand-in for the host SDK's add-in base class: the host cannot be had, so this gives the add-in a
// UI dispatcher of its own (WPF's Dispatcher lacks Invoke(Action) and Invoke<T>(Func<T>) under
// Mono), a telemetry log that records and prints, and a temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MapInfo.Types
{
    public abstract class MapInfoProAddInBase
    {
        private static readonly List<KeyValuePair<string, Dictionary<string, string>>> _events = new List<KeyValuePair<string, Dictionary<string, string>>>();

        public static UiContext Ui { get; } = new UiContext();

        /// <summary>
        /// A folder of the stand-in under the system temp path, created when asked for.
        /// </summary>
        public static string TempFolderPath
        {
            get { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GeocodeAddInHost")).FullName; }
        }

        /// <summary>
        /// The events logged so far, for tests and the example to see what the add-in reported.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, Dictionary<string, string>>> LoggedEvents
        {
            get
            {
                lock (_events)
                {
                    return _events.ToList();
                }
            }
        }

        public static void LogEvent(string eventName, Dictionary<string, string> data)
        {
            lock (_events)
            {
                _events.Add(new KeyValuePair<string, Dictionary<string, string>>(eventName, data));
            }
            Console.WriteLine("Event " + eventName + (data == null ? "" : ": " + string.Join(", ", data.Select(d => d.Key + " = " + d.Value))));
        }
    }

    public class UiContext
    {
        public UiDispatcher Dispatcher { get; } = new UiDispatcher();
    }

    /// <summary>
    /// The stand-in has no UI thread: a callback runs at once in the caller, under one lock, so that
    /// callbacks from the worker and from the test never run at the same time.
    /// </summary>
    public class UiDispatcher
    {
        private readonly object _lock = new object();

        public void Invoke(Action callback)
        {
            lock (_lock)
            {
                callback();
            }
        }

        public T Invoke<T>(Func<T> callback)
        {
            lock (_lock)
            {
                return callback();
            }
        }
    }
}
