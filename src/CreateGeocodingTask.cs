/*
 * Runs one geocoding job as a pausable, cancellable background task. The constructor checks the
 * parameters and sets up the task's caption and its commit and revert commands. worker_DoWork
 * opens the tables, configures GeocodeAddInUtility with the column mappings and passes the rows to
 * BatchGeocode, which calls ProgressCallBack repeatedly. PauseAsync, ResumeAsync and CancelAsync
 * flip a shared pause token that makes that callback block or wake. A reset event, cleared when
 * work starts and set when completion handling ends, lets Dispose wait for the worker to finish.
 */
using GeocodeAddin.Model;
using GeocodeAddin.Properties;
using GeocodeAddin.Utility;
using MapInfo.AddIns.Common;
using MapInfo.Geometry;
using MapInfo.MiPro.MiLiApiClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace GeocodeAddin
{
    public class CreateGeocodingTask : TaskBase
    {
        #region Fields

        /// <summary>
        /// Lazily created cache behind DefaultCSys; it is static, so every task instance shares one
        /// coordinate system.
        /// </summary>
        private static CoordSys _defaultCSys;
        private readonly MapInfo.Types.IMapInfoPro _pro;
        private readonly Action<GeocodingTaskParams> _taskStarted;
        private readonly Action<GeocodingTaskParams> _taskCompleted;
        private readonly GeocodingTaskParams _geocodingTaskParams;
        private readonly Action<string, Dictionary<string, string>> _logger;
        /// <summary>
        /// Checked together with the base class's pending-cancel flag in IsCancelationRequested,
        /// and disposed both by the completion handler and by Dispose.
        /// </summary>
        private CancellationTokenSource _cancelationToken;
        /// <summary>
        /// Token read by ProgressCallBack; it is taken from _pauseTokenSource, so setting IsPaused
        /// on the source is what blocks or releases the worker.
        /// </summary>
        private readonly PauseToken _pauseToken;
        private readonly PauseTokenSource _pauseTokenSource;
        /// <summary>
        /// Created signalled, so Dispose does not wait when the worker never ran; worker_DoWork
        /// resets it and worker_RunWorkerCompleted sets it again.
        /// </summary>
        private ManualResetEventSlim _resetEvent = new ManualResetEventSlim(true);
        /// <summary>
        /// Culture of the thread that builds the task, re-applied on the worker thread so resource
        /// strings and number formats match the UI.
        /// </summary>
        private CultureInfo _currentCulture;
        private CultureInfo _currentUICulture;
        private bool _disposed;
        /// <summary>
        /// Set only by Dispose, so the completion handler skips the caller's callback and telemetry
        /// while the task is being torn down.
        /// </summary>
        private bool _disposing;

        #endregion Fields

        #region Constructor

        public static CoordSys DefaultCSys
        {
            // Builds the coordinate system from the EPSG:4326 code on first access and returns the
            // same instance afterwards.
            get { return _defaultCSys ?? (_defaultCSys = MapInfo.Engine.Session.Current.CoordSysFactory.CreateCoordSys(Constants.DefaultSrs)); }
        }

        public CreateGeocodingTask(GeocodingTaskParams geocodingTaskParams, Action<GeocodingTaskParams> taskStarted, Action<GeocodingTaskParams> taskCompleted, Action<string, Dictionary<string, string>> logger = null)
        {
            // Each required value is checked here, so a missing input path or alias, or a missing
            // output table, fails at construction rather than inside the worker.
            if (geocodingTaskParams == null)
                throw new ArgumentNullException(nameof(geocodingTaskParams));
            if (string.IsNullOrWhiteSpace(geocodingTaskParams.InputTablePath))
                throw new ArgumentNullException(nameof(geocodingTaskParams.InputTablePath));
            if (string.IsNullOrWhiteSpace(geocodingTaskParams.InputTableAlias))
                throw new ArgumentNullException(nameof(geocodingTaskParams.InputTableAlias));
            if (geocodingTaskParams.OutputTable == null)
                throw new ArgumentNullException(nameof(geocodingTaskParams.OutputTable));


            _geocodingTaskParams = geocodingTaskParams;
            _pro = MiApplication.MiApp;
            _taskCompleted = taskCompleted;
            _taskStarted = taskStarted;
            _logger = logger;
            IsCancellationSupported = true;
            IsReRunnable = false;
            IsPauseSupported = true;
            _pauseTokenSource = new PauseTokenSource();
            _pauseToken = _pauseTokenSource.Token;
            _currentCulture = Thread.CurrentThread.CurrentCulture;
            _currentUICulture = Thread.CurrentThread.CurrentUICulture;

            // Commit receives the output table's path while Revert receives the table object
            // itself; both are shown only once the task is Completed, Cancelled or Failed.
            TaskCommands.Add(new TaskCommand { Name = Resources.CreateTask_TaskCommand_CommitOutput_Caption, Description = Resources.CreateTask_TaskCommand_CommitOutput_Description, Image = "pack://application:,,,/MapInfo.StyleResources;component/Images/Table/saveTable_16x16.png", Command = MapInfo.Types.CommandAdapters.ViewToContractAdapter(geocodingTaskParams.CommitOutputCommand), CommandParameter = geocodingTaskParams.OutputTable.FullPath, CommandVisibility = new List<MapInfo.Types.TaskStatus> { MapInfo.Types.TaskStatus.Completed, MapInfo.Types.TaskStatus.Cancelled, MapInfo.Types.TaskStatus.Failed } });
            TaskCommands.Add(new TaskCommand { Name = Resources.CreateTask_TaskCommand_RevertOutput_Caption, Description = Resources.CreateTask_TaskCommand_RevertOutput_Description, Image = "pack://application:,,,/MapInfo.StyleResources;component/Images/Table/revertTable_16x16.png", Command = MapInfo.Types.CommandAdapters.ViewToContractAdapter(geocodingTaskParams.RevertOutputCommand), CommandParameter = geocodingTaskParams.OutputTable, CommandVisibility = new List<MapInfo.Types.TaskStatus> { MapInfo.Types.TaskStatus.Completed, MapInfo.Types.TaskStatus.Cancelled, MapInfo.Types.TaskStatus.Failed } });
            CurrentStatus = MapInfo.Types.TaskStatus.Queued;
            Name = Resources.Title;
            Description = Resources.GeocodingTable + _geocodingTaskParams.InputTableAlias;
            // Services that use the LiApi client name the server base URI in the description;
            // other services show only the table alias.
            if (_geocodingTaskParams.IsServiceLiApi)
            {
                Description = string.Format(Resources.GeocodingTableOnServer, _geocodingTaskParams.InputTableAlias, CommerceCloudApiUris.BaseUri);
            }
            Image = "pack://application:,,,/MapInfo.StyleResources;component/Images/Table/geocodeServer_16x16.png";
            CurrentProgress = 0;
            // Progress runs from 0 to 100, so a value of 40 from BatchGeocode means 40 percent; a
            // successful run sets CurrentProgress to Total.
            Total = 100;
        }

        #endregion Constructor

        /// <summary>
        /// This is the execution backbone of the geocoding task.
        /// When the task is spawned, this is where it'll start running and perform all necessary activities.
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// </summary>
        public override void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Unsignals the event so a concurrent Dispose blocks until worker_RunWorkerCompleted
            // sets it again.
            _resetEvent.Reset();
            _geocodingTaskParams.HasError = false;
            _geocodingTaskParams.ResultMessage = string.Empty;
            CurrentStatus = MapInfo.Types.TaskStatus.Running;

            // Restores the cultures captured in the constructor, because the worker thread does
            // not inherit them.
            Thread.CurrentThread.CurrentCulture = _currentCulture;
            Thread.CurrentThread.CurrentUICulture = _currentUICulture;

            var prgMsg = Resources.GeocodingTable + _geocodingTaskParams.InputTableAlias;
            if (_geocodingTaskParams.IsServiceLiApi)
            {
                prgMsg = string.Format(Resources.GeocodingTableOnServer, _geocodingTaskParams.InputTableAlias, CommerceCloudApiUris.BaseUri);
            }

            _messages.Add(new TaskMessage(Resources.GeocodingTask_Started_Message, DateTime.Now, MapInfo.Types.MessageSeverity.Information));
            _messages.Add(new TaskMessage(prgMsg, DateTime.Now, MapInfo.Types.MessageSeverity.Information));

            ProgressMessage = prgMsg;

            try
            {
                // Records the chosen settings in the task's message list before any work; a
                // failure here only costs these lines, so it is swallowed.
                Dictionary<string, string> logData = GetLogData();
                if (logData != null)
                {
                    foreach (var item in logData)
                    {
                        _messages.Add(new TaskMessage(string.Format("    {0}: {1}", item.Key, item.Value), DateTime.Now, MapInfo.Types.MessageSeverity.Information));
                    }
                }
            }
            catch
            {
                // ignored
            }

            try
            {
                // An exception from the caller's start callback marks the task Failed and is
                // rethrown from this handler before any table is opened.
                _taskStarted?.Invoke(_geocodingTaskParams);
            }
            catch (Exception ex)
            {
                _messages.Add(new TaskMessage(ex.Message, DateTime.Now, MapInfo.Types.MessageSeverity.Error));
                CurrentStatus = MapInfo.Types.TaskStatus.Failed;
                _geocodingTaskParams.HasError = true;
                _geocodingTaskParams.ResultMessage = ex.Message;
                throw;
            }


            MapInfo.Data.Table inputTable = null;
            MapInfo.Data.Table outputTable = null;
            MapInfo.Data.TableAccessToken outputTableAccessToken = null;

            try
            {
                // A selection is read from a query result set; when results are written back to
                // the input, it is opened with a transaction so the Commit and Revert commands can
                // act on it.
                if (_geocodingTaskParams.RecordsToGeocodeOptions == RecordsToGeocodeOptions.Selection)
                    inputTable = MapInfoDataAccessLibraryHelper.GetResultSet(_geocodingTaskParams.QueryTableInfo);
                else if (_geocodingTaskParams.UpdateTable)
                    inputTable = MapInfo.Engine.Session.Current.Catalog.OpenTable(_geocodingTaskParams.InputTablePath, null, new MapInfo.Data.TableSessionInfo { UseTransaction = true });
                else
                    inputTable = MapInfo.Engine.Session.Current.Catalog.OpenTable(_geocodingTaskParams.InputTablePath);

                var geocodeMgr = new GeocodeAddInUtility(_pro);
                // Takes care of setting the mapping with the right property for AddressLine1 with IsAddressOneLineFromMultiple 
                geocodeMgr.CreateGeocodeConstraintsMapping(_geocodingTaskParams.InputTableColGeocodeRequestMapping, _geocodingTaskParams.MatchMode, _geocodingTaskParams.OutputDataCase == Cases.Mixed);
                // In single-line mode only the first address column is sent, so the other address
                // parts are blanked before the mapping is passed on.
                if (_geocodingTaskParams.AddressStyle == AddressStyleOptions.Singleline)
                {
                    // Consider the first column (AddressLine1 or AddressOneLine as the only input)
                    _geocodingTaskParams.InputTableColGeocodeRequestMapping.AddressLine2 = string.Empty;
                    _geocodingTaskParams.InputTableColGeocodeRequestMapping.CountrySubdivision = string.Empty;
                    _geocodingTaskParams.InputTableColGeocodeRequestMapping.Municipality = string.Empty;
                    _geocodingTaskParams.InputTableColGeocodeRequestMapping.PostalCode = string.Empty;
                }
                geocodeMgr.SetInputTableColGeocodeRequestMapping(_geocodingTaskParams.InputTableColGeocodeRequestMapping);
                geocodeMgr.SetOutputTableColGeocodeResponseMapping(_geocodingTaskParams.OutputTableColGeocodeResponseMapping);
                ProgressMessage = Resources.ReadingTable;

                // Returning here still runs the finally block below, so the session is cleaned up
                // even when nothing is geocoded.
                if (inputTable == null || IsCancelationRequested())
                    return;

                var featureCollection = geocodeMgr.ReadTable(inputTable);
                // When UpdateTable is set the results go into the input table itself, so
                // inputTable and outputTable are the same object.
                outputTable = _geocodingTaskParams.UpdateTable ? inputTable : MapInfo.Engine.Session.Current.Catalog.OpenTable(_geocodingTaskParams.OutputTable.FullPath, null, new MapInfo.Data.TableSessionInfo { UseTransaction = true });
                ProgressMessage = prgMsg;

                // Import access is requested only for tables that are not SQLite and that support
                // it; the token is disposed in finally before the table is closed.
                if (outputTable.TableInfo.TableType != MapInfo.Data.TableType.SQLite &&
                    outputTable.SupportsBeginAccess(MapInfo.Data.TableAccessMode.Import))
                {
                    outputTableAccessToken = new MapInfo.Data.TableAccessToken(outputTable, MapInfo.Data.TableAccessMode.Import);
                }
                // BatchGeocode gets ProgressCallBack and stops when it returns true; its return
                // value is the count of records geocoded.
                var geocodedRecords = geocodeMgr.BatchGeocode(_geocodingTaskParams, outputTable, featureCollection, ProgressCallBack);
                if (IsCancelationRequested())
                {
                    ProgressMessage = Resources.TaskCancelled;
                    return;
                }

                _geocodingTaskParams.NumberOfRecordsGeocoded = geocodedRecords;
                // With 950 records geocoded out of 1000, the result message is formatted from
                // those two counts.
                _geocodingTaskParams.ResultMessage = string.Format(Resources.GeocodingTask_CompletedRecords, geocodedRecords, _geocodingTaskParams.NumberOfRecords);
                _messages.Add(new TaskMessage(_geocodingTaskParams.ResultMessage, DateTime.Now, MapInfo.Types.MessageSeverity.Information));
                ProgressMessage = Resources.GeocodingTask_Completed_Message;
                CurrentProgress = Total;
                CurrentStatus = MapInfo.Types.TaskStatus.Completed;
            }
            catch (Exception ex)
            {
                // Failures after start are not rethrown: they are recorded as an error message and
                // in the parameters' HasError and ResultMessage.
                _messages.Add(new TaskMessage(ex.Message, DateTime.Now, MapInfo.Types.MessageSeverity.Error));
                CurrentStatus = MapInfo.Types.TaskStatus.Failed;
                _geocodingTaskParams.HasError = true;
                _geocodingTaskParams.ResultMessage = ex.Message;
            }
            finally
            {
                // Cleanup runs on success, cancellation and failure alike; afterwards every
                // catalog table is closed and the engine session is disposed.
                outputTableAccessToken?.Dispose();
                outputTable?.Close();
                inputTable?.Close();

                MapInfo.Engine.Session.Current.Catalog.CloseAll();
                MapInfo.Engine.Session.Dispose();
            }
        }

        /// <summary>
        /// This method returns the values of all the fields either on the
        /// "Where are the locations to geocode?" tab on the Geocoding window and
        /// "Where should the geocoding results be stored?" tab
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, string> GetLogData()
        {
            try
            {
                // Called at start and again from LogTask after completion, so the
                // records-processed and status entries reflect the moment of the call.
                Dictionary<string, string> dict = new Dictionary<string, string>
                    {{Resources.LogMessage_ServerName, _geocodingTaskParams.ServiceName}};
                if (_geocodingTaskParams != null)
                {
                    if (_geocodingTaskParams.InputTableColGeocodeRequestMapping != null)
                    {
                        // adding the column mappings
                        dict.Add(Resources.LogMessage_ColumnMapping, string.Empty);

                        PropertyInfo[] properties = _geocodingTaskParams.InputTableColGeocodeRequestMapping.GetType()
                            .GetProperties(
                                BindingFlags.Public |
                                BindingFlags.Instance);

                        foreach (PropertyInfo p in properties)
                        {
                            if (p != null)
                            {
                                var propertyValue = p.GetValue(_geocodingTaskParams.InputTableColGeocodeRequestMapping);
                                if (propertyValue != null)
                                {
                                    // Dictionary-valued properties are copied entry by entry,
                                    // skipping blank keys or values; other dictionary types are
                                    // ignored.
                                    if (propertyValue is IDictionary)
                                    {
                                        if (propertyValue is Dictionary<string, string> dictFromProperty)
                                        {
                                            foreach (var item in dictFromProperty)
                                            {
                                                if (!string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                                                {
                                                    dict.Add(item.Key, item.Value);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrWhiteSpace(p.Name) &&
                                            !string.IsNullOrWhiteSpace(propertyValue.ToString()))
                                        {
                                            // Scalar mappings are keyed by their localized
                                            // description when that is non-empty, otherwise by the
                                            // property name; blank values are skipped.
                                            var attributes = p.GetCustomAttributes(
                                                typeof(LocalizedDescriptionAttribute), true);
                                            if (attributes.Length > 0 &&
                                                attributes[0] is LocalizedDescriptionAttribute customAttribute)
                                            {
                                                string attribValue = customAttribute.Description;
                                                if (!string.IsNullOrEmpty(attribValue))
                                                {
                                                    dict.Add(attribValue, propertyValue.ToString());
                                                }
                                                else
                                                {
                                                    dict.Add(p.Name, propertyValue.ToString());
                                                }
                                            }
                                            else
                                            {
                                                dict.Add(p.Name, propertyValue.ToString());
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }

                    // Dictionary.Add throws on a duplicate key, for example a mapping entry that
                    // repeats one of these labels; the catch below then records the error and the
                    // method returns null.
                    dict.Add(Resources.MATCH, _geocodingTaskParams.GeoCodeMode.GetEnumDescription());
                    dict.Add(Resources.GEOCODE_LEVEL, _geocodingTaskParams.GeocodeLevel.GetEnumDescription());
                    dict.Add(Resources.MATCH_MODE, _geocodingTaskParams.MatchMode.GetEnumDescription());
                    dict.Add("CountryCode", _geocodingTaskParams.CountryCode);
                    dict.Add("IsMultiCountry", _geocodingTaskParams.IsMultiCountry.ToString());
                    dict.Add("OutputTableFormat", _geocodingTaskParams.OutputTableFormat.ToString());
                    dict.Add(Resources.LogMessage_RecordsProcessed, _geocodingTaskParams.NumberOfRecordsGeocoded.ToString());
                    dict.Add(Resources.LogMessage_TaskResult, CurrentStatus.ToString());
                }

                return dict;
            }
            catch (Exception ex)
            {
                _messages.Add(new TaskMessage(ex.Message, DateTime.Now, MapInfo.Types.MessageSeverity.Error));
            }

            return null;
        }

        /// <summary>
        /// Log telemetry data if there is a logger
        /// </summary>
        private void LogTask()
        {
            try
            {
                // Telemetry is sent only when the caller supplied a logger, under the task-details
                // event name, with the same entries GetLogData shows at start.
                if (_logger != null)
                {
                    // logging each of the field on the window with their values!
                    Dictionary<string, string> dict = GetLogData();

                    // Log the data only if the collection is not null
                    if (dict != null)
                    {
                        _logger(Constants.MiSGcTaskDetails, dict);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging errors become task messages so they cannot fail the completion handler
                // that calls this method.
                _messages.Add(new TaskMessage(ex.Message, DateTime.Now, MapInfo.Types.MessageSeverity.Error));
            }
        }

        /// <summary>
        /// Returns true to tell BatchGeocode to stop; the cancelled message is added only when the
        /// call carries a message.
        /// </summary>
        private bool ProgressCallBack(int progress, string msg)
        {
            if (IsCancelationRequested()) // If the worker got a request to cancel the job.
            {
                if (msg != null)
                    _messages.Add(new TaskMessage(Resources.GeocodingTask_Cancelled_Message, DateTime.Now, MapInfo.Types.MessageSeverity.Information));
                return true;
            }

            // Report the progress back to the Worker via the ReportProgress method.
            CurrentProgress = progress;

            if (msg != null)
            {
                _messages.Add(new TaskMessage(msg, DateTime.Now, MapInfo.Types.MessageSeverity.Information));
                ProgressMessage = msg;
            }

            // Blocks the worker thread while the task is paused; Resume and Cancel both clear
            // IsPaused, which releases it.
            _pauseToken.WaitWhilePausedAsync().Wait();

            // Checked again after waking, so a task cancelled while paused stops without
            // processing further records.
            if (IsCancelationRequested())
            {
                return true;
            }

            return false;
        }

        protected override void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                _cancelationToken?.Dispose();
                _cancelationToken = null;

                // The caller's completion callback and telemetry run in finally, after the base
                // handler, so they see the final status even if the base handler throws.
                base.worker_RunWorkerCompleted(sender, e);
            }
            finally
            {
                try
                {
                    if (!_disposing)
                    {
                        _taskCompleted?.Invoke(_geocodingTaskParams);
                        LogTask();
                    }
                }
                catch (Exception ex)
                {
                    _messages.Add(new TaskMessage(ex.Message, DateTime.Now, MapInfo.Types.MessageSeverity.Error));
                }
                finally
                {
                    // Signals Dispose that completion handling is over, whatever happened above.
                    _resetEvent?.Set();
                }
            }
        }

        private bool CheckForPendingEdits(MapInfo.Types.Data.ITable table)
        {
            return table != null && table.PendingEdits();
        }

        public override void CancelAsync()
        {
            // Records the cancel request before unpausing, so a worker blocked in ProgressCallBack
            // sees it as soon as it wakes.
            _cancelationToken?.Cancel();
            base.CancelAsync();
            _pauseTokenSource.IsPaused = false;
        }

        public override void PauseAsync()
        {
            if (CurrentStatus == MapInfo.Types.TaskStatus.Running)
            {
                // IsPaused is set before the base call, so the next progress callback blocks.
                // Pausing is allowed only while Running.
                _pauseTokenSource.IsPaused = true;
                base.PauseAsync();
                _messages.Add(new TaskMessage(Resources.GeocodingTask_Pause_Message, DateTime.Now, MapInfo.Types.MessageSeverity.Information));
            }
        }

        public override void ResumeAsync()
        {
            // Only a Suspended task resumes; the worker is released after the base call updates
            // the status.
            if (CurrentStatus == MapInfo.Types.TaskStatus.Suspended)
            {
                base.ResumeAsync();
                _pauseTokenSource.IsPaused = false;
                _messages.Add(new TaskMessage(Resources.GeocodingTask_Resume_Message, DateTime.Now, MapInfo.Types.MessageSeverity.Information));
            }
        }

        private bool IsCancelationRequested()
        {
            // Either the base cancel flag or the token source counts as a cancel request.
            return IsCancelationPending || _cancelationToken?.IsCancellationRequested == true;
        }

        public GeocodingTaskParams Params => _geocodingTaskParams;

        /// <summary>
        /// Runs once: later calls return immediately because of _disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Unpauses first so a paused worker can reach completion, then waits up to 30
                // seconds for worker_RunWorkerCompleted to set the event before disposing it.
                _disposing = true;
                _pauseTokenSource.IsPaused = false;
                _resetEvent.Wait(new TimeSpan(0, 0, 30));
                _resetEvent.Dispose();
                _resetEvent = null;
                _cancelationToken?.Dispose();
                _cancelationToken = null;
            }

            _disposed = true;
            base.Dispose(disposing);
        }
    }
}
