/*
 * Drives a WPF geocoding dialog in a MapInfo Pro add-in: the user picks input and output tables,
 * maps their columns to request and response fields, and chooses country, level, mode and symbol,
 * then starts a background geocoding task. Property setters cascade. Changing the input table
 * rebuilds the output list, record count, column mappings and credit cost, and queues validation
 * checks that run on worker threads under one shared lock. GeoCode resolves pending edits,
 * validates, saves column metadata, builds GeocodingTaskParams and queues a CreateGeocodingTask.
 * Its start and completion callbacks lock and release the tables through GUID-tagged "inuse"
 * MapBasic commands on the UI dispatcher, then adopt or drop the output's transactions. For the
 * LiApi service, subscription credits and the country list are fetched on worker threads and
 * applied back through DispatchService.
 */
using GeocodeAddin.Model;
using GeocodeAddin.Properties;
using GeocodeAddin.Services;
using GeocodeAddin.View;
using MapInfo.AddIns.Common;
using MapInfo.MiPro.micm;
using MapInfo.MiPro.MiLiApiClient;
using MapInfo.Types;
using MapInfo.Types.AddInBase;
using MapInfo.Types.AddInBase.BackgroundTasks;
using MapInfo.Types.Data;
using MapInfo.Types.MapBasic;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using MessageBox = System.Windows.Forms.MessageBox;

namespace GeocodeAddin.ViewModel
{
    /// <summary>
    /// Most setters do more than store a value. They raise PropertyChanged, ask ProcessCommand to
    /// re-query CanExecute, recompute credit cost when IsServiceLiApi is true, and queue a
    /// validation check. A new property that affects geocoding should follow the same pattern so
    /// that the Process button and the check indicators stay in step.
    /// </summary>
    public class GeoCodeControlViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Host application handle taken from MiApplication.MiApp in the constructor. It is used
        /// for MapBasic evaluation, catalog lookups by path, swatch drawing and queuing background
        /// tasks.
        /// </summary>
        private readonly IMapInfoPro _pro;
        private bool _isGeocodingDialogVisible = true;


        /// <summary>
        /// The record and address-style collections are fixed for the view model's lifetime; their
        /// item at index 0 serves as the lazy default in the SelectedRecordToGeoCode and
        /// SelectedAddressStyle getters.
        /// </summary>
        private readonly RecordsToGeocodeCollection _recordsToGeoCodeItems = new RecordsToGeocodeCollection();
        private readonly AddressStyleCollection _addressStyleCollection = new AddressStyleCollection();
        /// <summary>
        /// Replaced by UpdateGeocodeLevel whenever the selected country changes, so
        /// SelectedGeocodeLevel must then be re-pointed at an item of the new collection.
        /// </summary>
        private GeocodeLevelCollection _geoCodeLevelCollection = GeoCodeLevelsProvider.GetLevels();
        private string _preferredGeoCodeServer = string.Empty;
        private bool _showRecordsToGeocode = true;
        /// <summary>
        /// Both mappings are replaced with fresh instances each time the matching table changes
        /// (see ResetInputFieldComboBoxes and ResetOutputFieldComboBoxes), and the checks read them
        /// from worker threads.
        /// </summary>
        private GeocodeRequest _inputTableColGeocodeRequestMapping;
        private GeocodeResponse _outputTableColGeocodeResponseMapping;
        private bool _isAdvancedOptionsVisible;
        private bool _isGeoCodeOptionsVisible;
        private GeocodeAddin.Model.GeoCodeTable _selectedInputTable;

        private GeocodeAddin.Model.GeoCodeTable _selectedOutputTable;

        /// <summary>
        /// _creditsLeft is the formatted text shown to the user; _creditBalance is the numeric
        /// balance used to compute IsCreditLow, and null means the balance is not known, in which
        /// case IsCreditLow is forced to false.
        /// </summary>
        private string _creditsLeft;
        private double? _creditBalance;
        private string _selectedServiceUserId;
        private string _selectedServerName;
        /// <summary>
        /// Raw cost as last computed by RefreshCost; the CreditCost getter reports 0 instead
        /// whenever no input table is selected.
        /// </summary>
        private double _creditCost;
        private FieldsCollection _inputFieldNames;
        private FieldsCollection _outputFieldNames;
        private bool _saveInputTableMetadata = true;
        private bool _saveOutputTableMetadata = true;
        /// <summary>
        /// Holds a boxed GeocodeModesEnum value so it can bind to the GeocodeModes list;
        /// CreateGeocodingTaskInput casts it back, so only values of that enum may be assigned.
        /// </summary>
        private Enum _selectedGeocodeMode;
        private readonly OutputDataCaseCollection _outputDataCaseList = new OutputDataCaseCollection();
        private GeocodeLevel _selectedGeocodeLevel;
        private readonly MatchModesCollection _matchModesList = new MatchModesCollection();
        private MatchModeOption _selectedMatchMode;
        private OutputDataCaseOption _outputDataCase;
        private bool _isSelServiceTypeLiApi;
        private TablesCollection _inputTableCollection;
        private TablesCollection _outputTableCollection;
        private ICommand _browseTable;
        private AddressStyle _selectedAddressStyle;
        private RecordsToGeocode _recordToGeocode;
        private List<CountryInfo> _countries;
        private CountryInfo _selectedCountry;
        private readonly WindowWrapper _proWindow;
        private readonly ICommand _revertOutputCommand;
        private readonly ICommand _commitOutputCommand;
        /// <summary>
        /// Set by GeoCode, cleared at the start of TaskCompletedCallback, and read by
        /// CancelGeocoding, which relies on it to reach the running task's parameters and output
        /// GUID.
        /// </summary>
        private CreateGeocodingTask _geoCodingTask;
        /// <summary>
        /// Captured on the thread that builds the view model and copied onto the worker threads in
        /// RefreshCredits and PopulateCountries before they call the server, so that resource
        /// strings and number formats there follow the same cultures.
        /// </summary>
        private readonly CultureInfo _currentCulture;
        private readonly CultureInfo _currentUICulture;
        private const string LiApiOrSpectrumServiceType = "2"; //For Li Api and Spectrum services ,we get the XML with Service Type as 2
        /// <summary>
        /// Computed from the preferred server's ServiceType; it gates both the Process command and
        /// the background country lookup, so it must be set before PopulateCountries runs.
        /// </summary>
        private bool _isServiceLiApiOrSpectrum;
        private KeyValuePair<string, System.Windows.Media.Imaging.BitmapImage> _selectedSymbol;
        /// <summary>
        /// Result of the projection dialog; an empty value makes CreateGeocodingTaskInput fall back
        /// to the preference value when it has to make the output table mappable.
        /// </summary>
        private string _chosenProjection;
        /// <summary>
        /// Serializes every check method run from a worker task. Each check first resets its own
        /// properties and then fills them, so two overlapping runs without the lock could
        /// interleave and leave a mix of stale and fresh results.
        /// </summary>
        private readonly object _dataCheckLock = new object();
        private long _numberOfRecords;
        private bool _isCreditLow;
        /// <summary>
        /// Each check is a pair: a CheckEvaluated state and an error message that the view shows
        /// beside it. Both are written by the check methods, usually from worker threads.
        /// </summary>
        private CheckEvaluated _countryCheck;
        private CheckEvaluated _latLongFieldCheck;
        private string _latLongErrorMessage;
        private string _countryErrorMessage;
        private string _outputFieldsErrorMessage;
        private string _inputFieldsErrorMessage;
        private CheckEvaluated _outputFieldsCheck;
        private CheckEvaluated _outputTableCheck;
        private string _outputTableWriteAbleErrorMessage;
        private CheckEvaluated _inputFieldsCheck;
        /// <summary>
        /// Created lazily by GetGeoCodeAddInUtilityInstance under the locker object, because UI
        /// code and worker tasks may ask for it at the same time.
        /// </summary>
        private GeocodeAddInUtility _geoCodeAddInUtility;
        /// <summary>
        /// Key is the symbol string returned by MapBasic's ChooseSymbol and persisted in
        /// Settings.Default.DT_SYMBOL; Value is the 25x25 PNG swatch drawn from that string for
        /// display.
        /// </summary>
        public KeyValuePair<string, System.Windows.Media.Imaging.BitmapImage> SelectedSymbol
        {
            get => _selectedSymbol;
            set
            {
                _selectedSymbol = value;
                OnPropertyChanged(nameof(SelectedSymbol));
            }
        }
        public ICommand ShowSymbolDialogCommand { get; }

        /// <summary>
        /// Doubling each quote lets the current symbol string sit inside a MapBasic string literal.
        /// For example, a key containing "Arial" is sent as ""Arial"". An empty result, or a swatch
        /// that fails to draw, leaves both the symbol and the saved setting unchanged. The settings
        /// file is saved on a worker task so the UI does not wait on disk I/O.
        /// </summary>
        private void ShowSymbolDialog(object obj)
        {
            string symbol = _pro.EvalMapBasicCommand(string.Format("ChooseSymbol(\"{0}\")", _selectedSymbol.Key.Replace("\"", "\"\"")));
            if (!string.IsNullOrEmpty(symbol))
            {
                System.Windows.Media.Imaging.BitmapImage storeImage = _pro.DrawPointStyleSwatch(new System.Drawing.Size(25, 25), symbol, 96, "PNG");
                if (storeImage != null)
                {
                    SelectedSymbol = new KeyValuePair<string, System.Windows.Media.Imaging.BitmapImage>(symbol, storeImage);
                    Settings.Default.DT_SYMBOL = symbol;
                    Task.Run(() => Settings.Default.Save());
                }
            }
        }

        /// <summary>
        /// The getter never returns null. It creates the collection on first read and attaches the
        /// TableAdded and TableSelectionChanged handlers at that moment only. A collection assigned
        /// through the setter gets no handlers. Selecting the first table inside the getter runs
        /// the whole SelectedInputTable cascade. Assigning null unregisters the old collection
        /// before dropping it.
        /// </summary>
        public TablesCollection InputTableCollection
        {
            get
            {
                if (_inputTableCollection == null)
                {
                    _inputTableCollection = new TablesCollection();
                    if (_inputTableCollection.Count > 0)
                    {
                        SelectedInputTable = InputTableCollection[0];
                    }
                    InputTableCollection.TableAddedEvent += InputTableCollection_TableAddedEvent;
                    InputTableCollection.TableSelectionChanged += InputTableCollection_TableSelectionChanged;
                }
                return _inputTableCollection;
            }
            set
            {
                if (value == null)
                    _inputTableCollection?.UnRegister();
                _inputTableCollection = value;
                OnPropertyChanged(nameof(InputTableCollection));
            }
        }



        /// <summary>
        /// The order matters. The checks are reset first, and the old output's display name is
        /// captured before the output list is rebuilt. The record choice and count follow. Then
        /// notifications go out, the old output is restored where allowed, and the input column
        /// mappings are rebuilt. Last come the Process re-query and a queued full DataCheck. For
        /// example, with output "Roads" chosen, switching input keeps "Roads" selected if the
        /// updated output list still holds an entry with that display name.
        /// </summary>
        public GeocodeAddin.Model.GeoCodeTable SelectedInputTable
        {
            get => _selectedInputTable;
            set
            {
                if (value != _selectedInputTable)
                {
                    ResetDataCheckValues();
                    _selectedInputTable = value;
                    // Read before UpdateDefaultTable and the null branch, which may replace the
                    // output entries or drop the collection, so the previous choice can be looked
                    // up again afterwards.
                    var outputTableDisplayName = SelectedOutputTable?.DisplayName;
                    if (value != null)
                    {
                        OutputTableCollection.UpdateDefaultTable(value);
                    }
                    else
                        OutputTableCollection = null;
                    if (value != null)
                    {
                        // Query tables pass null here, but the setter's own call to the getter
                        // replaces null with the first item. SelectedRecordToGeoCode is therefore
                        // never null when it is read on the next line.
                        SelectedRecordToGeoCode = (value.IsQuerytable ? null : _recordsToGeoCodeItems[0]);

                        var isAllOptionSelected = SelectedRecordToGeoCode != null && SelectedRecordToGeoCode.Id == RecordsToGeocodeOptions.All;
                        if (isAllOptionSelected)
                            NumberOfRecords = value.TotalRecords;
                        else if (SelectedRecordToGeoCode != null && (SelectedRecordToGeoCode.Id == RecordsToGeocodeOptions.Selection))
                            NumberOfRecords = value.SelectedRowCount;
                    }
                    else
                        NumberOfRecords = 0;
                    OnPropertyChanged(nameof(SelectedInputTable));
                    OnPropertyChanged(nameof(OutputTableCollection));
                    if (OutputTableCollection != null && !string.IsNullOrEmpty(outputTableDisplayName))
                    {
                        // The old output name is restored only when the new input's source passes
                        // the table list manager's output predicate; otherwise the output
                        // selection is cleared.
                        var isInputtableValid = value != null && MiTableListManager.Instance.OutputTablePredicate(value.Source);

                        if (isInputtableValid)
                        {
                            foreach (var table in OutputTableCollection)
                            {
                                if (table.DisplayName == outputTableDisplayName)
                                {
                                    SelectedOutputTable = table;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            SelectedOutputTable = null;
                        }
                    }
                    // The records-to-geocode choice is hidden for query tables;
                    // CreateGeocodingTaskInput later forces Selection mode for them regardless of
                    // the combo box.
                    ShowRecordsToGeocode = !(_selectedInputTable != null && _selectedInputTable.IsQuerytable);
                    ResetInputFieldComboBoxes();
                    (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                    AsyncDataCheck();
                }
            }
        }

        /// <summary>
        /// Reacts to selection changes in the host only when the dialog is in Selection mode and
        /// the event's table matches the current input by both alias and full path. For example,
        /// selecting 12 rows in the same table updates NumberOfRecords to 12 and, for LiApi, the
        /// credit cost.
        /// </summary>
        private void InputTableCollection_TableSelectionChanged(object sender, GeoCodeTable e)
        {
            if (SelectedRecordToGeoCode.Id == RecordsToGeocodeOptions.Selection && SelectedInputTable.Alias == e.Alias && SelectedInputTable.FullPath == e.FullPath)
            {
                NumberOfRecords = SelectedInputTable.SelectedRowCount;
                if (IsServiceLiApi)
                {
                    RefreshCost();
                }
            }
        }

        /// <summary>
        /// Picks the first table as input when a table is added to the list while nothing is
        /// selected, for example when the dialog opens before any table and the user then opens
        /// one.
        /// </summary>
        private void InputTableCollection_TableAddedEvent(object sender, GeoCodeTable e)
        {
            if (SelectedInputTable == null && InputTableCollection?.Count > 0)
            {
                SelectedInputTable = InputTableCollection[0];
            }
        }


        /// <summary>
        /// Built only once an input table exists, seeded from the input's source, and its first
        /// entry becomes the output selection; before that the getter returns null, which callers
        /// such as BrowseTable and SelectedInputTable test for. Assigning null unregisters the old
        /// collection.
        /// </summary>
        public TablesCollection OutputTableCollection
        {
            get
            {
                if (_outputTableCollection == null && SelectedInputTable != null)
                {
                    _outputTableCollection = new TablesCollection(SelectedInputTable?.Source);
                    if (_outputTableCollection.Count > 0)
                    {
                        SelectedOutputTable = _outputTableCollection[0];
                    }
                }
                return _outputTableCollection;
            }
            set
            {
                if (value == null)
                    _outputTableCollection?.UnRegister();
                _outputTableCollection = value;
                OnPropertyChanged(nameof(OutputTableCollection));
            }
        }

        /// <summary>
        /// A changed output resets the checks and rebuilds the output column mappings, then
        /// re-queries Process and queues a full DataCheck. ResetOutputFieldComboBoxes may assign
        /// null back to this property when the output list is empty, so the setter can be
        /// re-entered once.
        /// </summary>
        public GeocodeAddin.Model.GeoCodeTable SelectedOutputTable
        {
            get => _selectedOutputTable;
            set
            {
                if (value != _selectedOutputTable)
                {
                    _selectedOutputTable = value;
                    OnPropertyChanged(nameof(SelectedOutputTable));
                    ResetDataCheckValues();
                    ResetOutputFieldComboBoxes();
                    (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                    AsyncDataCheck();
                }
            }
        }


        /// <summary>
        /// Created on first read and reused; CanBrowseTable always allows it, so the button is
        /// never disabled.
        /// </summary>
        public ICommand BrowseTableCommand
        {
            get
            {
                return _browseTable ?? (_browseTable = new DelegateCommand(BrowseTable, CanBrowseTable));
            }
        }

        public ICommand CloseCommand { get; }

        public ICommand OpenSettingsCommand { get; }



        public ICommand OpenProjectionsCommand { get; }

        public AddressStyleCollection AddressStyles => _addressStyleCollection;

        /// <summary>
        /// Defaults to the first style on first read; changing it re-runs only the input field
        /// check, because the single-line versus multi-line rules live in CheckInputFields.
        /// </summary>
        public AddressStyle SelectedAddressStyle
        {
            get
            {
                return _selectedAddressStyle ?? (_selectedAddressStyle = AddressStyles[0]);
            }
            set
            {
                _selectedAddressStyle = value;
                OnPropertyChanged(nameof(SelectedAddressStyle));
                AsyncCheckInputFields();
            }
        }

        public RecordsToGeocodeCollection RecordToGeoCodeItems => _recordsToGeoCodeItems;

        /// <summary>
        /// The setter recomputes the record count from the input table. Selection uses
        /// SelectedRowCount and any other option uses TotalRecords, so for a table of 1000 rows
        /// with 25 selected the count becomes 25 or 1000. The NumberOfRecords setter already
        /// refreshes the LiApi cost, and the call below refreshes it again for the new choice.
        /// </summary>
        public RecordsToGeocode SelectedRecordToGeoCode
        {
            get
            {
                return _recordToGeocode ?? (_recordToGeocode = _recordsToGeoCodeItems[0]);
            }
            set
            {
                _recordToGeocode = value;
                if (SelectedInputTable != null)
                {
                    NumberOfRecords = SelectedRecordToGeoCode.Id == RecordsToGeocodeOptions.Selection ? SelectedInputTable.SelectedRowCount : SelectedInputTable.TotalRecords;
                }
                OnPropertyChanged(nameof(SelectedRecordToGeoCode));
                if (IsServiceLiApi)
                {
                    RefreshCost();
                }
            }
        }

        public bool ShowRecordsToGeocode
        {
            get => _showRecordsToGeocode;
            set
            {
                _showRecordsToGeocode = value;
                OnPropertyChanged(nameof(ShowRecordsToGeocode));
            }
        }

        /// <summary>
        /// The getter is false only when the selected country is "JPN" and the level is Basic, and
        /// true in every other case, including when no country is selected. The setter ignores its
        /// value and only raises a change notification, which SelectedGeocodeLevel and
        /// SelectedCountry trigger by name.
        /// </summary>
        public bool IsCityPostalGeocodeLevelAndJapaneseCountry
        {
            get { return !(IsSelectedCountryJapanese() && SelectedGeocodeLevel.Id == GeocodeLevelsEnum.Basic); }
            set
            {
                OnPropertyChanged(nameof(IsCityPostalGeocodeLevelAndJapaneseCountry));
            }
        }

        /// <summary>
        /// Compares the country's ToString result with "JPN"; a null selection counts as not
        /// matching.
        /// </summary>
        private bool IsSelectedCountryJapanese()
        {
            if (SelectedCountry == null)
                return false;
            return SelectedCountry.ToString() == "JPN";
        }
        public GeocodeLevelCollection GeocodeLevels
        {
            get => _geoCodeLevelCollection;
            set
            {
                _geoCodeLevelCollection = value;
                OnPropertyChanged(nameof(GeocodeLevels));
            }
        }

        private string _initialDirectory;

        /// <summary>
        /// The Equals guard stops repeated assignment of the same level from re-running the cost
        /// and check work. A new level refreshes the dependent flag, recomputes the LiApi cost
        /// because the unit cost is fetched per level in RefreshCost, and re-checks the input
        /// fields, whose rules differ for Basic.
        /// </summary>
        public GeocodeLevel SelectedGeocodeLevel
        {
            get => _selectedGeocodeLevel;
            set
            {
                if (Equals(_selectedGeocodeLevel, value))
                    return;
                _selectedGeocodeLevel = value;
                OnPropertyChanged(nameof(SelectedGeocodeLevel));
                OnPropertyChanged(nameof(IsCityPostalGeocodeLevelAndJapaneseCountry));
                if (IsServiceLiApi)
                {
                    RefreshCost();
                }
                AsyncCheckInputFields();
            }
        }

        /// <summary>
        /// Reloads the level list and re-selects by Id so the selection refers to an item of the
        /// new collection rather than the old one. If the reloaded list has no level with the
        /// previous Id, FirstOrDefault yields null and that null becomes the selection.
        /// </summary>
        private void UpdateGeocodeLevel()
        {
            var selectedGeocodeLevel = SelectedGeocodeLevel.Id;
            GeocodeLevels = GeoCodeLevelsProvider.GetLevels();
            SelectedGeocodeLevel = GeocodeLevels.FirstOrDefault(x => x.Id == selectedGeocodeLevel);
        }

        /// <summary>
        /// Builds a fresh sequence of every GeocodeModesEnum value on each read; the constructor
        /// selects AutomaticAcceptFirst from it.
        /// </summary>
        public IEnumerable<Enum> GeocodeModes
        {
            get => Enum.GetValues(typeof(GeocodeModesEnum)).Cast<Enum>();
        }

        public Enum SelectedGeocodeMode
        {
            get => _selectedGeocodeMode;
            set
            {
                if (!Equals(_selectedGeocodeMode, value))
                {
                    _selectedGeocodeMode = value;
                    OnPropertyChanged(nameof(SelectedGeocodeMode));
                }
            }
        }

        public List<CountryInfo> Countries
        {
            get => _countries;
            set
            {
                if (!Equals(_countries, value))
                {
                    _countries = value;
                    OnPropertyChanged(nameof(Countries));
                }
            }
        }

        /// <summary>
        /// A new country reloads the geocode levels, refreshes the Japan-dependent flag and queues
        /// the country check, which only fails for the multi-country entry when no Country column
        /// is mapped.
        /// </summary>
        public CountryInfo SelectedCountry
        {
            get => _selectedCountry;
            set
            {
                if (!Equals(_selectedCountry, value))
                {
                    _selectedCountry = value;
                    OnPropertyChanged(nameof(SelectedCountry));

                    UpdateGeocodeLevel();
                    OnPropertyChanged(nameof(IsCityPostalGeocodeLevelAndJapaneseCountry));

                    AsyncCheckCountry();
                }
            }
        }

        public ICommand ToggleMoreOptionsCommand { get; }

        public ICommand ShowGeoCodeOptionsCommand { get; }

        public ICommand ShowMainPanelCommand { get; }



        public bool IsAdvancedOptionsVisible
        {
            get => _isAdvancedOptionsVisible;
            set
            {
                _isAdvancedOptionsVisible = value;
                OnPropertyChanged(nameof(IsAdvancedOptionsVisible));
            }
        }

        public bool IsGeoCodeOptionsVisible
        {
            get => _isGeoCodeOptionsVisible;
            set
            {
                _isGeoCodeOptionsVisible = value;
                OnPropertyChanged(nameof(IsGeoCodeOptionsVisible));
            }
        }

        /// <summary>
        /// There is no equality guard, so every assignment re-runs its side effects. True
        /// recomputes the cost, and false clears IsCreditLow because a non-LiApi service has no
        /// credit balance. RefreshCredits overwrites this value after the constructor and the
        /// settings dialog set it from the service name.
        /// </summary>
        public bool IsServiceLiApi
        {
            get => _isSelServiceTypeLiApi;
            set
            {
                _isSelServiceTypeLiApi = value;
                if (!_isSelServiceTypeLiApi)
                {
                    IsCreditLow = false;
                }
                else
                {
                    RefreshCost();
                }
                OnPropertyChanged(nameof(IsServiceLiApi));
                (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// IsCreditLow here uses whatever balance is stored at this moment. SetLiApiCreditBalance
        /// assigns this text before it stores the new balance and then calls RefreshCost, which
        /// recomputes IsCreditLow with the new figure.
        /// </summary>
        public string CreditsLeft
        {
            get => _creditsLeft;
            set
            {
                if (value != _creditsLeft)
                {
                    _creditsLeft = value;
                    OnPropertyChanged(nameof(CreditsLeft));
                    (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                    IsCreditLow = (_creditBalance != null && _creditBalance.Value < CreditCost);
                }
            }
        }
        /// <summary>
        /// There is no equality guard. Every assignment, even of the same count, recomputes the
        /// LiApi cost and re-queries Process, since a count of 0 disables Process.
        /// </summary>
        public long NumberOfRecords
        {
            get => _numberOfRecords;
            set
            {
                _numberOfRecords = value;
                OnPropertyChanged(nameof(NumberOfRecords));

                if (IsServiceLiApi)
                {
                    RefreshCost();
                }
                (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Changes smaller than double.Epsilon are treated as no change. The getter hides the
        /// stored cost while no input table is selected, so IsCreditLow then compares the balance
        /// against 0.
        /// </summary>
        public double CreditCost
        {
            get => _selectedInputTable == null ? 0 : _creditCost;
            set
            {
                if (Math.Abs(value - _creditCost) > double.Epsilon)
                {
                    _creditCost = value;
                    OnPropertyChanged(nameof(CreditCost));
                    (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsCreditLow
        {
            get => _isCreditLow;
            set
            {
                _isCreditLow = value;
                OnPropertyChanged(nameof(IsCreditLow));
            }
        }

        public string SelectedServiceUserId
        {
            get => _selectedServiceUserId;
            set
            {
                _selectedServiceUserId = value;
                OnPropertyChanged(nameof(SelectedServiceUserId));
            }
        }


        public string SelectedServerName
        {
            get => _selectedServerName;
            set
            {
                _selectedServerName = value;
                OnPropertyChanged(nameof(SelectedServerName));
            }
        }

        /// <summary>
        /// The label shows the ServiceName for the LiApi service and the Description for any other
        /// server, so it depends on IsServiceLiApi already being set.
        /// </summary>
        private void SetSelectedServerName(GeoCodeServerInfo geocodeServerInfo)
        {
            SelectedServerName = IsServiceLiApi ? geocodeServerInfo.ServiceName : geocodeServerInfo.Description;
        }

        /// <summary>
        /// Assigning the field list queues the input-field and country checks. They run later on
        /// worker threads and read whichever request mapping is current when they run, not the one
        /// current at assignment.
        /// </summary>
        public FieldsCollection InputFieldNames
        {
            get => _inputFieldNames;
            set
            {
                _inputFieldNames = value;
                OnPropertyChanged(nameof(InputFieldNames));
                AsyncCheckInputFields();
                AsyncCheckCountry();
            }
        }
        public bool SaveInputTableMetadata
        {
            get => _saveInputTableMetadata;
            set
            {
                _saveInputTableMetadata = value;
                OnPropertyChanged(nameof(SaveInputTableMetadata));
            }
        }

        /// <summary>
        /// Reference comparison only, so assigning a new GeocodeRequest always notifies, while
        /// mutating the current one does not.
        /// </summary>
        public GeocodeRequest InputTableColGeocodeRequestMapping
        {
            get => _inputTableColGeocodeRequestMapping;
            set
            {
                if (value != _inputTableColGeocodeRequestMapping)
                {
                    _inputTableColGeocodeRequestMapping = value;
                    OnPropertyChanged(nameof(InputTableColGeocodeRequestMapping));
                }
            }
        }

        /// <summary>
        /// Assigning the output field list queues the output-field and latitude/longitude checks on
        /// worker threads; like the input side, they read the response mapping as it stands when
        /// they run.
        /// </summary>
        public FieldsCollection OutputFieldNames
        {
            get => _outputFieldNames;
            set
            {
                _outputFieldNames = value;
                OnPropertyChanged(nameof(OutputFieldNames));
                AsyncCheckOutputFields();
                AsyncCheckLatLong();
            }
        }
        public bool SaveOutputTableMetadata
        {
            get => _saveOutputTableMetadata;
            set
            {
                _saveOutputTableMetadata = value;
                OnPropertyChanged(nameof(SaveOutputTableMetadata));
            }
        }
        public GeocodeResponse OutputTableColGeocodeResponseMapping
        {
            get => _outputTableColGeocodeResponseMapping;
            set
            {
                if (value != _outputTableColGeocodeResponseMapping)
                {
                    _outputTableColGeocodeResponseMapping = value;
                    OnPropertyChanged(nameof(OutputTableColGeocodeResponseMapping));
                }
            }
        }

        public OutputDataCaseCollection OutputDataCaseList => _outputDataCaseList;

        /// <summary>
        /// Loaded on first read from the saved setting through GetOutputDataCaseOptionOrDefault. A
        /// change stores the option's Id in settings and saves the file on a worker task so the UI
        /// does not wait.
        /// </summary>
        public OutputDataCaseOption SelectedOutputDataCase
        {
            get
            {
                return _outputDataCase ?? (_outputDataCase = OutputDataCaseList.GetOutputDataCaseOptionOrDefault(Settings.Default.DT_OUTPUT_DATA_CASE));
            }
            set
            {
                if (Equals(_outputDataCase, value))
                    return;
                _outputDataCase = value;
                OnPropertyChanged(nameof(SelectedOutputDataCase));
                Settings.Default.DT_OUTPUT_DATA_CASE = _outputDataCase.Id;
                System.Threading.Tasks.Task.Run(() => Settings.Default.Save());
            }
        }

        public MatchModesCollection MatchModesList => _matchModesList;

        /// <summary>
        /// Defaults to the first match mode on first read and, unlike the output data case, is not
        /// persisted between sessions.
        /// </summary>
        public MatchModeOption SelectedMatchMode
        {
            get
            {
                return _selectedMatchMode ?? (_selectedMatchMode = MatchModesList[0]);
            }
            set
            {
                if (Equals(_selectedMatchMode, value))
                    return;
                _selectedMatchMode = value;
                OnPropertyChanged(nameof(SelectedMatchMode));
            }
        }

        /// <summary>
        /// The CheckEvaluated properties below and their message partners are set from worker
        /// threads by the check methods, so their PropertyChanged events can be raised off the UI
        /// thread.
        /// </summary>
        public CheckEvaluated CountryCheck
        {
            get => _countryCheck;
            set
            {
                _countryCheck = value;
                OnPropertyChanged(nameof(CountryCheck));
            }
        }

        public CheckEvaluated LatLongFieldCheck
        {
            get => _latLongFieldCheck;
            set
            {
                _latLongFieldCheck = value;
                OnPropertyChanged(nameof(LatLongFieldCheck));
            }
        }

        public string LatLongErrorMessage
        {
            get => _latLongErrorMessage;
            set
            {
                _latLongErrorMessage = value;
                OnPropertyChanged(nameof(LatLongErrorMessage));
            }
        }

        public string CountryErrorMessage
        {
            get => _countryErrorMessage;
            set
            {
                _countryErrorMessage = value;
                OnPropertyChanged(nameof(CountryErrorMessage));
            }
        }

        public string OutputFieldsErrorMessage
        {
            get => _outputFieldsErrorMessage;
            set
            {
                _outputFieldsErrorMessage = value;
                OnPropertyChanged(nameof(OutputFieldsErrorMessage));
            }
        }

        public string InputFieldsErrorMessage
        {
            get => _inputFieldsErrorMessage;
            set
            {
                _inputFieldsErrorMessage = value;
                OnPropertyChanged(nameof(InputFieldsErrorMessage));
            }
        }

        public CheckEvaluated OutputFieldsCheck
        {
            get => _outputFieldsCheck;
            set
            {
                _outputFieldsCheck = value;
                OnPropertyChanged(nameof(OutputFieldsCheck));
            }
        }

        public CheckEvaluated OutputTableCheck
        {
            get => _outputTableCheck;
            set
            {
                _outputTableCheck = value;
                OnPropertyChanged(nameof(OutputTableCheck));
            }
        }

        public string OutputTableWriteAbleErrorMessage
        {
            get => _outputTableWriteAbleErrorMessage;
            set
            {
                _outputTableWriteAbleErrorMessage = value;
                OnPropertyChanged(nameof(OutputTableWriteAbleErrorMessage));
            }
        }

        public CheckEvaluated InputFieldsCheck
        {
            get => _inputFieldsCheck;
            set
            {
                _inputFieldsCheck = value;
                OnPropertyChanged(nameof(InputFieldsCheck));
            }
        }

        /// <summary>
        /// Enabled only under the conditions in OnProcessCommand_CanExecute; setters that affect
        /// those conditions call RaiseCanExecuteChanged on it.
        /// </summary>
        public ICommand ProcessCommand { get; }

        public ICommand HelpCommand { get; }

        #region Geocoding Execution Fields

        private bool _isGeoCodingInProgress;
        private string _resultText;
        private bool _hasError;
        /// <summary>
        /// Guards only the lazy creation of the shared GeocodeAddInUtility.
        /// </summary>
        private readonly object locker = new object();
        public bool IsGeocodingDialogVisible
        {
            get => _isGeocodingDialogVisible;
            set
            {
                _isGeocodingDialogVisible = value;
                OnPropertyChanged(nameof(IsGeocodingDialogVisible));
            }
        }
        /// <summary>
        /// Set true by GeoCode after the task is queued and false by TaskCompletedCallback; while
        /// true, Process stays disabled so a second run cannot start on the same tables.
        /// </summary>
        public bool IsGeocodingInProgress
        {
            get => _isGeoCodingInProgress;
            set
            {
                _isGeoCodingInProgress = value;
                OnPropertyChanged(nameof(IsGeocodingInProgress));
                (ProcessCommand as DelegateCommand)?.RaiseCanExecuteChanged();
            }
        }
        public string ResultText
        {
            get => _resultText;
            set
            {
                _resultText = value;
                OnPropertyChanged(nameof(ResultText));
            }
        }

        public bool HasError
        {
            get => _hasError;
            set
            {
                _hasError = value;
                OnPropertyChanged(nameof(HasError));
            }
        }

        #endregion

        /// <summary>
        /// The commands are created before the default mode and level are assigned, so the setters'
        /// RaiseCanExecuteChanged calls reach a real command. CloseCommand is created before the
        /// early return, so the dialog can still be closed when no server is configured. When no
        /// preferred server is found, the error is shown and the countries, credits, symbol swatch
        /// and initial browse folder are left unset.
        /// </summary>
        public GeoCodeControlViewModel()
        {
            _pro = MiApplication.MiApp;
            _proWindow = new WindowWrapper(_pro.MainHwnd);
            _currentCulture = Thread.CurrentThread.CurrentCulture;
            _currentUICulture = Thread.CurrentThread.CurrentUICulture;


            #region Initialize Commands
            ProcessCommand = new DelegateCommand(GeoCode, OnProcessCommand_CanExecute);
            ToggleMoreOptionsCommand = new DelegateCommand(ToggleMoreOptions);
            ShowGeoCodeOptionsCommand = new DelegateCommand(ShowGeoCodeOptions);
            ShowMainPanelCommand = new DelegateCommand(ShowMainPanel);
            OpenSettingsCommand = new DelegateCommand(OpenGeocodeServersSettingsDialog);
            OpenProjectionsCommand = new DelegateCommand(OpenProjectionsDialog);
            _revertOutputCommand = new DelegateCommand(RevertOutputCommand_Executed, RevertCommand_CanExecute);
            _commitOutputCommand = new DelegateCommand(CommitOutputCommand_Executed, TaskCommand_CanExecute);
            ShowSymbolDialogCommand = new DelegateCommand(ShowSymbolDialog);
            HelpCommand = new DelegateCommand((o) => { _pro.OpenHelp(Constants.GeocodeHelpId); });
            #endregion

            SelectedGeocodeMode = GeocodeModesEnum.AutomaticAcceptFirst;
            // Chosen before any server info is read, so IsServiceLiApi is still false and no cost
            // is computed yet.
            SelectedGeocodeLevel = GeocodeLevels.FirstOrDefault(x => x.Id == GeocodeLevelsEnum.Address);

            CloseCommand = new DelegateCommand(CloseWindow);

            // The server list is asked for its "default" preferred entry; the settings dialog
            // handler repeats this same lookup after the user edits the list.
            var geocodeServerInfo = GeocodeAddin.Services.ServerListProvider.GetPreferredServerInfo("default");

            if (geocodeServerInfo == null)
            {
                SetError(GeocodeAddin.Properties.Resources.NoServerFound);
                return;
            }
            // Must run before PopulateCountries, which returns early without querying the server
            // unless a LiApi or Spectrum server is selected.
            EvaluateIfLiApiOrSpectrumServerIsSelected(geocodeServerInfo);

            IsServiceLiApi = GeocodeAddin.Services.ServerListProvider.IsServiceLiApi(geocodeServerInfo.ServiceName);

            SetSelectedServerName(geocodeServerInfo);

            // Resets the country list to the multi-country entry at once and may start a
            // background fetch that replaces it later.
            PopulateCountries();

            // For a non-LiApi server the user id comes from the server entry; for LiApi it is
            // filled from the subscription email inside RefreshCredits.
            if (!IsServiceLiApi)
            {
                SelectedServiceUserId = geocodeServerInfo.UserId;
            }
            RefreshCredits();
            // The swatch for the saved symbol is stored directly in the field without a
            // notification; if drawing fails, the field keeps its default value with a null key.
            var symbol = Settings.Default.DT_SYMBOL;
            var storeImage = _pro.DrawPointStyleSwatch(new System.Drawing.Size(25, 25), symbol, 96, "PNG");
            if (storeImage != null)
                _selectedSymbol = new KeyValuePair<string, System.Windows.Media.Imaging.BitmapImage>(symbol, storeImage);

            // Starting folder for BrowseTable, taken from the host's table-path preference;
            // BrowseTable then replaces it with the folder of the last chosen file.
            _initialDirectory= _pro.GetPreferencePath(PreferencePath.MI_PREF_TABLEPATH);
        }

        private void EvaluateIfLiApiOrSpectrumServerIsSelected(GeoCodeServerInfo preferredGeocodeService)
        {
            //For Li Api and Spectrum services ,we get the XML with Service Type as 2
            _isServiceLiApiOrSpectrum = preferredGeocodeService.ServiceType == LiApiOrSpectrumServiceType;
        }


        /// <summary>
        /// The parameter must be an ITable. The table is looked up again by path on the UI
        /// dispatcher so the rollback uses its current alias, and nothing happens when the path is
        /// blank or the file no longer exists.
        /// </summary>
        private void RevertOutputCommand_Executed(object param)
        {
            string outputTablePath = (param as ITable)?.FullPath;
            if ((string.IsNullOrWhiteSpace(outputTablePath) == false) && File.Exists(outputTablePath))
            {
                MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
                {
                    ITable table = _pro.Catalog.Tables.GetByPath(outputTablePath);
                    RevertTable(table);
                });
            }
        }

        /// <summary>
        /// The preference is read on the UI dispatcher because MapBasic evaluation goes through the
        /// host. Any failure, such as a blocked call or a non-numeric result, makes the batch size
        /// 50.
        /// </summary>
        private int GetBatchSizePref()
        {
            try
            {
                return int.Parse(MapInfoProAddInBase.Ui.Dispatcher.Invoke(() => _pro.EvalMapBasicCommand("GetPreference(15, 21)")));
            }
            catch
            {
                return 50;
            }
        }

        /// <summary>
        /// Unlike the revert handler, this one takes the parameter's ToString() as the table path,
        /// so its caller must pass a path string rather than a table object.
        /// </summary>
        private void CommitOutputCommand_Executed(object param)
        {
            string outputTablePath = param.ToString();
            if ((string.IsNullOrWhiteSpace(outputTablePath) == false) && File.Exists(outputTablePath))
            {
                MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
                {
                    ITable table = _pro.Catalog.Tables.GetByPath(outputTablePath);
                    CommitTable(table);
                });
            }
        }

        /// <summary>
        /// Runs the catalog lookup synchronously on the UI dispatcher. It returns false for a
        /// missing or blank path, a file that no longer exists, a table not open in the catalog, or
        /// a table without pending edits.
        /// </summary>
        private bool TaskCommand_CanExecute(object param)
        {
            bool canExecute = false;
            string outputTablePath = param?.ToString();
            if ((string.IsNullOrWhiteSpace(outputTablePath) == false) && File.Exists(outputTablePath))
            {
                MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
                {
                    ITable table = _pro.Catalog.Tables.GetByPath(outputTablePath);
                    canExecute = table != null && table.PendingEdits();
                });
            }

            return canExecute;
        }

        /// <summary>
        /// Requires an ITable parameter and returns false for anything else; otherwise it applies
        /// the same path, file and pending-edit tests as TaskCommand_CanExecute.
        /// </summary>
        private bool RevertCommand_CanExecute(object param)
        {
            bool canExecute = false;
            if (!(param is ITable table))
            {
                return false;
            }
            var outputTablePath = table.FullPath;
            if ((string.IsNullOrWhiteSpace(outputTablePath) == false) && File.Exists(outputTablePath))
            {
                MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
                 {
                     var outputTable = _pro.Catalog.Tables.GetByPath(outputTablePath);
                     canExecute = outputTable != null && outputTable.PendingEdits();
                 });
            }

            return canExecute;
        }

        /// <summary>
        /// Overwrites any earlier choice, including with an empty result, so closing the dialog
        /// without choosing clears a previously chosen projection.
        /// </summary>
        private void OpenProjectionsDialog(object obj)
        {
            _chosenProjection = OpenProjections();
        }

        /// <summary>
        /// The chosen projection's CoordSys clause is returned; it is empty when no choice was made.
        /// </summary>
        private string OpenProjections()
        {
            return MapBasicUtility.EvalMapBasicCommand("ChooseProjection$(\"\", 1)");
        }

        /// <summary>
        /// Re-reads the preferred server after the modal servers dialog closes and repeats the
        /// constructor's server setup in the same order: the service-type flag, the LiApi flag, the
        /// server label, countries, user id and credits. The earlier error is cleared first so a
        /// stale message does not remain.
        /// </summary>
        private void OpenGeocodeServersSettingsDialog(object obj)
        {
            ResetError();
            MapBasicUtility.EvalMapBasicCommand("GeocodingServersListDlg()");

            var geocodeServerInfo = GeocodeAddin.Services.ServerListProvider.GetPreferredServerInfo("default");

            if (geocodeServerInfo == null)
            {
                SetError(GeocodeAddin.Properties.Resources.NoServerFound);
                return;
            }
            EvaluateIfLiApiOrSpectrumServerIsSelected(geocodeServerInfo);

            IsServiceLiApi = GeocodeAddin.Services.ServerListProvider.IsServiceLiApi(geocodeServerInfo.ServiceName);
            SetSelectedServerName(geocodeServerInfo);
            PopulateCountries();

            if (!IsServiceLiApi)
            {
                SelectedServiceUserId = geocodeServerInfo.UserId;
            }
            RefreshCredits();
        }

        private void ToggleMoreOptions(object obj)
        {
            IsAdvancedOptionsVisible = !IsAdvancedOptionsVisible;
        }

        private void ShowGeoCodeOptions(object obj)
        {
            IsGeoCodeOptionsVisible = true;
        }

        private void ShowMainPanel(object obj)
        {
            IsGeoCodeOptionsVisible = false;
            IsAdvancedOptionsVisible = false;
        }

        /// <summary>
        /// GetGeocodeUnitCost is called only for its out value, which decides whether the current
        /// server is LiApi. For LiApi the subscription is fetched on a worker task and its result
        /// is applied through DispatchService. A blank email or null result shows the balance as
        /// not available. A CommerceCloudException also shows a server error. A thread abort is
        /// ignored, and any other exception only marks the balance unavailable.
        /// </summary>
        private void RefreshCredits()
        {
            bool isSelectedServiceLiApi;
            GetGeoCodeAddInUtilityInstance().GetGeocodeUnitCost(out isSelectedServiceLiApi);
            IsServiceLiApi = isSelectedServiceLiApi;
            if (IsServiceLiApi)
            {
                BackgroundTaskList.Add(Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.CurrentCulture = _currentCulture;
                        Thread.CurrentThread.CurrentUICulture = _currentUICulture;
                        var value = _pro.GetLiApiSubscriptionInfo(IntPtr.Zero);
                        DispatchService.Dispatch(() =>
                        {
                            if (value != null)
                            {
                                if (string.IsNullOrWhiteSpace(value.Email))
                                {
                                    SetLiApiCreditBalance(null);
                                }
                                else
                                {
                                    SetLiApiCreditBalance(value.CreditsRemaining);
                                }
                                SelectedServiceUserId = value.Email;
                            }
                            else
                            {
                                SetLiApiCreditBalance(null);
                                SelectedServiceUserId = null;
                            }
                        });
                    }
                    catch (CommerceCloudException ex)
                    {
                        DispatchService.Dispatch(() =>
                        {
                            SetLiApiCreditBalance(null);
                            SetError(GeocodeAddin.Properties.Resources.ServerError + ex.Message);
                        });
                    }
                    catch (Exception ex)
                    {
                        if (ex is ThreadAbortException) return;
                        DispatchService.Dispatch(() =>
                        {
                            SetLiApiCreditBalance(null);
                        });
                    }
                }));
            }
        }

        /// <summary>
        /// Formats the balance with "{0:N}" under the default UI culture. For example, 1234.5 under
        /// an en-US culture shows as "1,234.50". A null default culture makes string.Format fall
        /// back to the current culture. On a FormatException, or for a null value, the text becomes
        /// the not-available message, the balance is cleared and IsCreditLow is turned off.
        /// </summary>
        private void SetLiApiCreditBalance(double? value)
        {
            if (value != null)
            {
                try
                {
                    CreditsLeft = string.Format(CultureInfo.DefaultThreadCurrentUICulture, "{0:N}", value);

                    _creditBalance = value;
                    RefreshCost();
                }
                catch (FormatException)
                {
                    CreditsLeft = Resources.Credit_Information_Not_Available;
                    _creditBalance = null;
                    IsCreditLow = false;
                }
            }
            else
            {
                CreditsLeft = Resources.Credit_Information_Not_Available;
                _creditBalance = null;
                IsCreditLow = false;
            }
        }

        /// <summary>
        /// The cost is the record count times the unit cost for the selected level. For example,
        /// 200 records at a unit cost of 1.5 cost 300, and a balance of 250 then sets IsCreditLow.
        /// A count of 0 short-circuits to zero cost without calling the service, and an unknown
        /// balance never counts as low.
        /// </summary>
        private void RefreshCost()
        {
            if (NumberOfRecords == 0)
            {
                CreditCost = 0;
                IsCreditLow = false;
                return;
            }
            var geocodeAddInUtility = GetGeoCodeAddInUtilityInstance();
            CreditCost = NumberOfRecords * geocodeAddInUtility.GetGeocodeUnitCost(SelectedGeocodeLevel.Id, out _preferredGeoCodeServer);

            IsCreditLow = (_creditBalance != null && _creditBalance.Value < CreditCost);
        }

        /// <summary>
        /// The key is dropped only when GetMetadata$ returns a non-empty value for it. Any
        /// exception, such as a missing key or closed table, is swallowed so that one field cannot
        /// stop the rest of the metadata save.
        /// </summary>
        private void RemoveMetadata(string table, string key)
        {
            try
            {
                string removeCommand = "MetaData Table {0} DropKey \"{1}\"";
                if (!string.IsNullOrEmpty(MapBasicUtility.EvalMapBasicCommand(string.Format("GetMetadata$({0} , \"{1}\")", table, key))))
                    MapBasicUtility.ExecuteMapBasicCommand(string.Format(removeCommand, table, key));
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// For each mapped field the column is found by a case-insensitive name match, and the key
        /// is set to the mapped name, a space and the column number. A mapping "Street" that
        /// matches column STREET at position 3 stores "Street 3". An unmapped field, empty or the
        /// placeholder text, drops its key. A mapped name with no matching column writes nothing
        /// and leaves any existing key in place.
        /// </summary>
        private void SaveMetaDataSettings()
        {
            string metaDataCommand = "MetaData Table {0} SetKey \"{1}\" To \"{2}\"";
            if (SaveInputTableMetadata)
            {
                // Name and number pairs are gathered once per table; the input side then handles
                // eight request fields, from AddressLine1 through Country.
                var tableColCol = SelectedInputTable.Source.Columns.Select(item => new KeyValuePair<string, int>(item.Name, item.Num)).ToList();

                if (!string.IsNullOrEmpty(InputTableColGeocodeRequestMapping.AddressLine1) && InputTableColGeocodeRequestMapping.AddressLine1 != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == InputTableColGeocodeRequestMapping.AddressLine1.ToLower());
                    if (item.Key != null)
                    {
                        var value = InputTableColGeocodeRequestMapping.AddressLine1 + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STREET, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STREET);
                }
                if (!string.IsNullOrEmpty(InputTableColGeocodeRequestMapping.AddressLine2) && InputTableColGeocodeRequestMapping.AddressLine2 != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == InputTableColGeocodeRequestMapping.AddressLine2.ToLower());
                    if (item.Key != null)
                    {
                        var value = InputTableColGeocodeRequestMapping.AddressLine2 + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STREET2, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STREET2);
                }
                if (!string.IsNullOrEmpty(InputTableColGeocodeRequestMapping.Municipality) && InputTableColGeocodeRequestMapping.Municipality != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == InputTableColGeocodeRequestMapping.Municipality.ToLower());
                    if (item.Key != null)
                    {
                        var value = InputTableColGeocodeRequestMapping.Municipality + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_CITY, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_CITY);
                }
                if (!string.IsNullOrEmpty(InputTableColGeocodeRequestMapping.CountrySubdivision) && InputTableColGeocodeRequestMapping.CountrySubdivision != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == InputTableColGeocodeRequestMapping.CountrySubdivision.ToLower());
                    if (item.Key != null)
                    {
                        var value = InputTableColGeocodeRequestMapping.CountrySubdivision + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STATE, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_STATE);
                }
                if (!string.IsNullOrEmpty(InputTableColGeocodeRequestMapping.PostalCode) && InputTableColGeocodeRequestMapping.PostalCode != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == InputTableColGeocodeRequestMapping.PostalCode.ToLower());
                    if (item.Key != null)
                    {
                        var value = InputTableColGeocodeRequestMapping.PostalCode + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_ZIP, value));
                    }

                }
                else
                {
                    RemoveMetadata(SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_ZIP);
                }
                if (!string.IsNullOrEmpty(InputTableColGeocodeRequestMapping.SecondaryPostalCode) && InputTableColGeocodeRequestMapping.SecondaryPostalCode != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == InputTableColGeocodeRequestMapping.SecondaryPostalCode.ToLower());
                    if (item.Key != null)
                    {
                        var value = InputTableColGeocodeRequestMapping.SecondaryPostalCode + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_ZIPPLUS4, value));
                    }

                }
                else
                {
                    RemoveMetadata(SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_ZIPPLUS4);
                }
                if (!string.IsNullOrEmpty(InputTableColGeocodeRequestMapping.MunicipalitySubdivision) && InputTableColGeocodeRequestMapping.MunicipalitySubdivision != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == InputTableColGeocodeRequestMapping.MunicipalitySubdivision.ToLower());
                    if (item.Key != null)
                    {
                        var value = InputTableColGeocodeRequestMapping.MunicipalitySubdivision + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_URBANIZATION, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_URBANIZATION);
                }
                if (!string.IsNullOrEmpty(InputTableColGeocodeRequestMapping.Country) && InputTableColGeocodeRequestMapping.Country != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == InputTableColGeocodeRequestMapping.Country.ToLower());
                    if (item.Key != null)
                    {
                        var value = InputTableColGeocodeRequestMapping.Country + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_COUNTRY, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedInputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_INPUT_COUNTRY);
                }
            }


            // The output side applies the same rules to nine response fields, including the result
            // code, latitude and longitude, against the output table's columns and alias.
            if (SaveOutputTableMetadata)
            {
                var tableColCol = SelectedOutputTable.Source.Columns.Select(item => new KeyValuePair<string, int>(item.Name, item.Num)).ToList();
                if (!string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.AddressLine1) && OutputTableColGeocodeResponseMapping.AddressLine1 != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == OutputTableColGeocodeResponseMapping.AddressLine1.ToLower());
                    if (item.Key != null)
                    {
                        var value = OutputTableColGeocodeResponseMapping.AddressLine1 + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STREET, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STREET);
                }
                if (!string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.AddressLine2) && OutputTableColGeocodeResponseMapping.AddressLine2 != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == OutputTableColGeocodeResponseMapping.AddressLine2.ToLower());
                    if (item.Key != null)
                    {
                        var value = OutputTableColGeocodeResponseMapping.AddressLine2 + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STREET2, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STREET2);
                }
                if (!string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.Municipality) && OutputTableColGeocodeResponseMapping.Municipality != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == OutputTableColGeocodeResponseMapping.Municipality.ToLower() && OutputTableColGeocodeResponseMapping.Municipality != Resources.EmptyField_Text);
                    if (item.Key != null)
                    {
                        var value = OutputTableColGeocodeResponseMapping.Municipality + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_CITY, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_CITY);
                }
                if (!string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.CountrySubdivision) && OutputTableColGeocodeResponseMapping.CountrySubdivision != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == OutputTableColGeocodeResponseMapping.CountrySubdivision.ToLower() && OutputTableColGeocodeResponseMapping.CountrySubdivision != Resources.EmptyField_Text);
                    if (item.Key != null)
                    {
                        var value = OutputTableColGeocodeResponseMapping.CountrySubdivision + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STATE, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_STATE);
                }
                if (!string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.PostalCode) && OutputTableColGeocodeResponseMapping.PostalCode != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == OutputTableColGeocodeResponseMapping.PostalCode.ToLower());
                    if (item.Key != null)
                    {
                        var value = OutputTableColGeocodeResponseMapping.PostalCode + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_ZIP, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_ZIP);
                }

                if (!string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.Country) && OutputTableColGeocodeResponseMapping.Country != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == OutputTableColGeocodeResponseMapping.Country.ToLower());
                    if (item.Key != null)
                    {
                        var value = OutputTableColGeocodeResponseMapping.Country + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_COUNTRY, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_COUNTRY);
                }

                if (!string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.ResultCode) && OutputTableColGeocodeResponseMapping.ResultCode != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == OutputTableColGeocodeResponseMapping.ResultCode.ToLower());
                    if (item.Key != null)
                    {
                        var value = OutputTableColGeocodeResponseMapping.ResultCode + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_RESULTCODE, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_RESULTCODE);
                }
                if (!string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.Latitude) && OutputTableColGeocodeResponseMapping.Latitude != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == OutputTableColGeocodeResponseMapping.Latitude.ToLower());
                    if (item.Key != null)
                    {
                        var value = OutputTableColGeocodeResponseMapping.Latitude + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_LATITUDE, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_LATITUDE);

                }
                if (!string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.Longitude) && OutputTableColGeocodeResponseMapping.Longitude != Resources.EmptyField_Text)
                {
                    var item = tableColCol.FirstOrDefault(x => x.Key.ToLower() == OutputTableColGeocodeResponseMapping.Longitude.ToLower());
                    if (item.Key != null)
                    {
                        var value = OutputTableColGeocodeResponseMapping.Longitude + " " + item.Value;
                        MapBasicUtility.ExecuteMapBasicCommand(string.Format(metaDataCommand, SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_LONGITUDE, value));
                    }
                }
                else
                {
                    RemoveMetadata(SelectedOutputTable.Alias, Resources.STR_GEOCODE_METADATA_COLUMNS_OUTPUT_LONGITUDE);
                }
            }
        }

        /// <summary>
        /// The steps run in this order: close the option panels, clear the old error, and stop
        /// without a country. Pending edits are resolved on the input, and on the output when it is
        /// a different file. DataCheck then runs synchronously, and PreProcessing may substitute a
        /// selection table or a native copy. Metadata is saved before the task is built. Any
        /// exception is shown as a MapBasic note with its quotes doubled so the message fits in the
        /// string literal.
        /// </summary>
        private void GeoCode(object param)
        {
            IsGeoCodeOptionsVisible = false;
            IsAdvancedOptionsVisible = false;
            ResetError();
            if (SelectedCountry == null)
            {
                SetError(GeocodeAddin.Properties.Resources.NoCountrySelected);
                return;
            }
            if (_pro != null)
            {
                try
                {
                    // Cancelling the pending-edits dialog for either table ends the whole run
                    // here, before any metadata is written.
                    if (!HandlePendingEdits(SelectedInputTable.Source))
                        return;
                    if (SelectedOutputTable.FullPath != SelectedInputTable.FullPath)
                    {
                        if (!HandlePendingEdits(SelectedOutputTable.Source))
                            return;
                    }
                    if (!DataCheck())
                    {
                        SetError(Resources.DataCheckError);
                        return;
                    }
                    string inputTableAlias;
                    string inputTablePath;
                    if (!PreProcessing(out inputTablePath, out inputTableAlias))
                        return;
                    // now setting the metadata based on user settings.
                    SaveMetaDataSettings();
                    // Writing back into the input table is signalled by the output entry whose
                    // display name is the SAME_AS_INPUT resource, not by comparing paths.
                    bool updateTable = SelectedOutputTable.DisplayName == GeocodeAddin.Properties.Resources.SAME_AS_INPUT;
                    GeocodingTaskParams geocodingTaskParams =
                        CreateGeocodingTaskInput(inputTablePath, inputTableAlias, updateTable);
                    // The multi-country entry is recognised by its display name; any other country
                    // sends its three-letter ISO code and a single-country request.
                    if (SelectedCountry.CountryName != Resources.MultiCountry)
                    {
                        geocodingTaskParams.IsMultiCountry = false;
                        geocodingTaskParams.CountryCode = SelectedCountry.ThreeLetterIsoRegionName;
                    }
                    else
                    {
                        geocodingTaskParams.IsMultiCountry = true;
                        geocodingTaskParams.CountryCode = null;
                    }
                    // The callbacks run from the background task; both marshal table work to the
                    // UI dispatcher, and MapInfoProAddInBase.LogEvent receives the task's log
                    // messages.
                    _geoCodingTask = new CreateGeocodingTask(geocodingTaskParams, TaskStartedCallback,
                        TaskCompletedCallback, MapInfoProAddInBase.LogEvent);
                    _pro.BackgroundTasks.AddTask(_geoCodingTask);
                    IsGeocodingInProgress = true;
                }
                catch (Exception ex)
                {
                    MapBasicUtility.ExecuteMapBasicCommand(string.Format("note \"{0}\"", ex.Message.Replace("\"", "\"\"")));
                }
            }
        }

        #region Task Specific callback functions
        /// <summary>
        /// The task calls this when it starts. Table access goes through the UI dispatcher and
        /// blocks until done. The input is locked for reading and the output for writing, each
        /// under its task GUID. The matching "inuse Off" calls in TaskCompletedCallback and
        /// ProcessOutputTable must use the same GUIDs.
        /// </summary>
        private void TaskStartedCallback(GeocodingTaskParams geocodingTaskParams)
        {
            // Values are copied into locals before the dispatcher call so the lambda reads the
            // task's own parameters rather than the dialog's current selection.
            var inputTablePath = geocodingTaskParams.InputTablePath;
            var outputTablePath = geocodingTaskParams.OutputTable.FullPath;
            var inputGuid = geocodingTaskParams.InputGuid;
            var outputGuid = geocodingTaskParams.OutputGuid;

            string errMsg = null;
            MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
            {
                try
                {
                    // When input and output are the same file, no read lock is taken, because that
                    // table gets the write lock below.
                    if (inputTablePath != outputTablePath)
                    {
                        var inputTable = _pro.Catalog.Tables.GetByPath(inputTablePath);
                        if (inputTable != null)
                        {
                            _pro.RunMapBasicCommand($"set table {inputTable.Alias} inuse ReadAccess \"{inputGuid}\"", false);
                        }
                    }
                    var outputTable = _pro.Catalog.Tables.GetByPath(outputTablePath);
                    // An output with pending edits is not write-locked; TaskCompletedCallback and
                    // ProcessOutputTable release the lock only when the table reports InUse.
                    if (outputTable != null && !CheckForPendingEdits(outputTable))
                    {
                        _pro.RunMapBasicCommand($"set table {outputTable.Alias} inuse WriteAccess \"{outputGuid}\"", false);
                    }
                    if (!HasError)
                    {
                        if (IsServiceLiApi)
                        {
                            // For LiApi the start message also names the service's base URI; an
                            // existing error message is left visible instead of being overwritten.
                            ResultText = string.Format(Resources.GeocodingTableOnServerStarted, geocodingTaskParams.InputTableAlias) + " " + MapInfo.MiPro.MiLiApiClient.CommerceCloudApiUris.BaseUri;
                        }
                        else
                        {
                            ResultText = string.Format(Resources.GeocodingTableOnServerStarted, geocodingTaskParams.InputTableAlias);
                        }
                    }
                }
                catch (Exception ex)
                {
                    errMsg = ex.Message;
                }
            });
            // The exception is caught inside the dispatcher call and re-raised on the task's
            // thread, so the failure reaches the background task rather than the UI thread.
            if (errMsg != null)
            {
                throw new Exception(errMsg);
            }
        }

        /// <summary>
        /// Checks the output table
        /// </summary>
        /// <returns></returns>

        private bool CheckOutputTable()
        {
            // With no input selected the check is NotEvaluated and passes. Otherwise it starts as
            // Passed, and pending edits and unsupported writes each mark it Failed. Their messages
            // are joined with a newline, so both problems give "<pending edits>\n<write access>".
            // Any exception marks the check Failed in the UI while returning true to DataCheck.
            try
            {
                bool isOutputTableValid = true;
                if (_selectedInputTable == null)
                {
                    OutputTableWriteAbleErrorMessage = string.Empty;
                    OutputTableCheck = CheckEvaluated.NotEvaluated;
                    return isOutputTableValid;
                }

                OutputTableWriteAbleErrorMessage = string.Empty;
                OutputTableCheck = CheckEvaluated.Passed;

                if (CheckForPendingEdits(SelectedOutputTable.Source))
                {
                    OutputTableWriteAbleErrorMessage = Resources.OutputTablePendingEdits;
                    OutputTableCheck = CheckEvaluated.Failed;
                    isOutputTableValid = false;
                }

                if (!SelectedOutputTable.IsWriteSupportedOnTable())
                {
                    OutputTableCheck = CheckEvaluated.Failed;
                    if (string.IsNullOrEmpty(OutputTableWriteAbleErrorMessage))
                        OutputTableWriteAbleErrorMessage = Resources.Mdal_tableWriteAccess_Error;
                    else
                        OutputTableWriteAbleErrorMessage = OutputTableWriteAbleErrorMessage + "\n" + Resources.Mdal_tableWriteAccess_Error;
                    isOutputTableValid = false;
                }
                return isOutputTableValid;
            }
            catch (Exception)
            {
                OutputTableCheck = CheckEvaluated.Failed;
                return true;
            }
        }



        #endregion

        /// <summary>
        /// These checks run on worker threads and set bound properties from there, one at a time
        /// under _dataCheckLock, so that one check's reset cannot overwrite another's results.
        /// BackgroundTaskList keeps the tasks so they can be tracked, but their order of completion
        /// is not fixed.
        /// </summary>
        public void AsyncDataCheck()
        {
            // Each call adds a new task, so quick successive changes queue several checks that run
            // one after another under the lock.
            BackgroundTaskList.Add(Task.Run(() => { lock (_dataCheckLock) { DataCheck(); } }));
        }

        /// <summary>
        /// Resets every check and passes at once when no input table alias is set. The four field
        /// and country checks update only what the dialog shows. The return value, which GeoCode
        /// uses to refuse a run, comes from CheckOutputTable alone.
        /// </summary>
        public bool DataCheck()
        {
            ResetDataCheckValues();
            if (string.IsNullOrEmpty(_selectedInputTable?.Alias))
                return true;

            CheckInputFields();
            CheckCountry();
            CheckLatLong();
            CheckOutputFields();

            return CheckOutputTable();
        }

        private void AsyncCheckLatLong()
        {
            // Queued when the output field list changes; like the other single checks, it runs
            // under _dataCheckLock so it cannot interleave with a full DataCheck.
            BackgroundTaskList.Add(Task.Run(() => { lock (_dataCheckLock) { CheckLatLong(); } }));
        }

        /// <summary>
        /// Fails in this order: no response mapping; latitude or longitude empty or left at the
        /// placeholder; or either mapped column not Float or Decimal. Columns are matched by exact,
        /// case-sensitive name, and a name with no column counts as not numeric. Any exception
        /// leaves the check NotEvaluated rather than Failed.
        /// </summary>
        private void CheckLatLong()
        {
            try
            {
                if (_selectedInputTable == null)
                {
                    LatLongErrorMessage = string.Empty;
                    LatLongFieldCheck = CheckEvaluated.NotEvaluated;
                    return;
                }
                LatLongErrorMessage = string.Empty;
                LatLongFieldCheck = CheckEvaluated.Passed;

                if (OutputTableColGeocodeResponseMapping == null)
                {
                    LatLongErrorMessage = Resources.LAT_LONG_FIELDS_NOT_MAPPED;
                    LatLongFieldCheck = CheckEvaluated.Failed;
                }
                else if (IsInputOutputFieldSelectionEmpty(OutputTableColGeocodeResponseMapping.Latitude) ||
                        IsInputOutputFieldSelectionEmpty(OutputTableColGeocodeResponseMapping.Longitude))
                {
                    LatLongErrorMessage = Resources.LAT_LONG_FIELDS_NOT_MAPPED;
                    LatLongFieldCheck = CheckEvaluated.Failed;
                }
                else if (
                    !IsColumnFloatOrDecimal(
                        SelectedOutputTable.Source.Columns.FirstOrDefault(
                            x => x.Name == OutputTableColGeocodeResponseMapping.Latitude))
                    || !IsColumnFloatOrDecimal(
                        SelectedOutputTable.Source.Columns.FirstOrDefault(
                            x => x.Name == OutputTableColGeocodeResponseMapping.Longitude)))
                {
                    LatLongErrorMessage = Resources.LAT_LONG_FIELDS_NOT_FLOAT;
                    LatLongFieldCheck = CheckEvaluated.Failed;
                }
            }
            catch (Exception)
            {
                LatLongErrorMessage = string.Empty;
                LatLongFieldCheck = CheckEvaluated.NotEvaluated;
            }
        }


        private void AsyncCheckCountry()
        {
            BackgroundTaskList.Add(Task.Run(() => { lock (_dataCheckLock) { CheckCountry(); } }));
        }

        /// <summary>
        /// Only the multi-country entry needs a Country column in the request mapping; any single
        /// country passes. A null SelectedCountry throws on the property access, and the catch
        /// leaves the check NotEvaluated.
        /// </summary>
        private void CheckCountry()
        {
            try
            {
                if (_selectedInputTable == null)
                {
                    CountryErrorMessage = string.Empty;
                    CountryCheck = CheckEvaluated.NotEvaluated;
                    return;
                }

                CountryErrorMessage = string.Empty;
                CountryCheck = CheckEvaluated.Passed;

                if (SelectedCountry.CountryName == Resources.MultiCountry)
                {
                    if (InputTableColGeocodeRequestMapping == null)
                    {
                        CountryErrorMessage = Resources.COUNTRY_NOT_MAPPED;
                        CountryCheck = CheckEvaluated.Failed;
                    }
                    else if (IsInputOutputFieldSelectionEmpty(InputTableColGeocodeRequestMapping.Country))
                    {
                        CountryErrorMessage = Resources.COUNTRY_NOT_MAPPED;
                        CountryCheck = CheckEvaluated.Failed;
                    }
                }
            }
            catch (Exception)
            {
                CountryErrorMessage = string.Empty;
                CountryCheck = CheckEvaluated.NotEvaluated;
            }
        }


        private void AsyncCheckOutputFields()
        {
            BackgroundTaskList.Add(Task.Run(() => { lock (_dataCheckLock) { CheckOutputFields(); } }));
        }

        /// <summary>
        /// Address and Best levels need AddressLine1, Municipality, CountrySubdivision and
        /// PostalCode mapped on the output. Basic needs the last three, and any other level needs
        /// none. Messages accumulate with newlines, so Basic with city and postal unmapped shows
        /// the city error, a newline and the postal error. A null response mapping throws and
        /// leaves the check NotEvaluated.
        /// </summary>
        private void CheckOutputFields()
        {
            try
            {
                if (_selectedInputTable == null)
                {
                    OutputFieldsErrorMessage = string.Empty;
                    OutputFieldsCheck = CheckEvaluated.NotEvaluated;
                    return;
                }

                OutputFieldsErrorMessage = string.Empty;
                OutputFieldsCheck = CheckEvaluated.Passed;

                if (SelectedGeocodeLevel.Id == GeocodeLevelsEnum.Address || SelectedGeocodeLevel.Id == GeocodeLevelsEnum.Best)
                {
                    if (IsInputOutputFieldSelectionEmpty(OutputTableColGeocodeResponseMapping.AddressLine1))
                    {
                        if (string.IsNullOrEmpty(OutputFieldsErrorMessage))
                            OutputFieldsErrorMessage = Resources.AddressFieldValidationError;
                        else
                            OutputFieldsErrorMessage = OutputFieldsErrorMessage + "\n" + Resources.AddressFieldValidationError;
                        OutputFieldsCheck = CheckEvaluated.Failed;
                    }
                    if (IsInputOutputFieldSelectionEmpty(OutputTableColGeocodeResponseMapping.Municipality))
                    {
                        if (string.IsNullOrEmpty(OutputFieldsErrorMessage))
                            OutputFieldsErrorMessage = Resources.CityFieldValidationError;
                        else
                            OutputFieldsErrorMessage = OutputFieldsErrorMessage + "\n" + Resources.CityFieldValidationError;
                        OutputFieldsCheck = CheckEvaluated.Failed;
                    }
                    if (IsInputOutputFieldSelectionEmpty(OutputTableColGeocodeResponseMapping.CountrySubdivision))
                    {
                        if (string.IsNullOrEmpty(OutputFieldsErrorMessage))
                            OutputFieldsErrorMessage = Resources.ProvinceValidationError;
                        else
                            OutputFieldsErrorMessage = OutputFieldsErrorMessage + "\n" + Resources.ProvinceValidationError;
                        OutputFieldsCheck = CheckEvaluated.Failed;
                    }
                    if (IsInputOutputFieldSelectionEmpty(OutputTableColGeocodeResponseMapping.PostalCode))
                    {
                        if (string.IsNullOrEmpty(OutputFieldsErrorMessage))
                            OutputFieldsErrorMessage = Resources.PostalFieldValidationError;
                        else
                            OutputFieldsErrorMessage = OutputFieldsErrorMessage + "\n" + Resources.PostalFieldValidationError;
                        OutputFieldsCheck = CheckEvaluated.Failed;
                    }
                }
                else if (SelectedGeocodeLevel.Id == GeocodeLevelsEnum.Basic)
                {
                    if (IsInputOutputFieldSelectionEmpty(OutputTableColGeocodeResponseMapping.Municipality))
                    {
                        if (string.IsNullOrEmpty(OutputFieldsErrorMessage))
                            OutputFieldsErrorMessage = Resources.CityFieldValidationError;
                        else
                            OutputFieldsErrorMessage = OutputFieldsErrorMessage + "\n" + Resources.CityFieldValidationError;
                        OutputFieldsCheck = CheckEvaluated.Failed;
                    }
                    if (IsInputOutputFieldSelectionEmpty(OutputTableColGeocodeResponseMapping.CountrySubdivision))
                    {
                        if (string.IsNullOrEmpty(OutputFieldsErrorMessage))
                            OutputFieldsErrorMessage = Resources.ProvinceValidationError;
                        else
                            OutputFieldsErrorMessage = OutputFieldsErrorMessage + "\n" + Resources.ProvinceValidationError;
                        OutputFieldsCheck = CheckEvaluated.Failed;
                    }
                    if (IsInputOutputFieldSelectionEmpty(OutputTableColGeocodeResponseMapping.PostalCode))
                    {
                        if (string.IsNullOrEmpty(OutputFieldsErrorMessage))
                            OutputFieldsErrorMessage = Resources.PostalFieldValidationError;
                        else
                            OutputFieldsErrorMessage = OutputFieldsErrorMessage + "\n" + Resources.PostalFieldValidationError;
                        OutputFieldsCheck = CheckEvaluated.Failed;
                    }

                }
            }
            catch (Exception)
            {
                OutputFieldsErrorMessage = string.Empty;
                OutputFieldsCheck = CheckEvaluated.NotEvaluated;
            }
        }

        private void AsyncCheckInputFields()
        {
            BackgroundTaskList.Add(Task.Run(() => { lock (_dataCheckLock) { CheckInputFields(); } }));
        }

        /// <summary>
        /// Two rules are applied in turn. AddressLine1 is required unless the level is Basic and
        /// the style is multi-line. A multi-line style also needs Municipality or PostalCode
        /// mapped. For example, Basic multi-line with only the city mapped passes, while Address
        /// multi-line with nothing mapped shows both messages, separated by a newline.
        /// </summary>
        private void CheckInputFields()
        {
            try
            {
                if (_selectedInputTable == null)
                {
                    InputFieldsErrorMessage = string.Empty;
                    InputFieldsCheck = CheckEvaluated.NotEvaluated;
                    return;
                }

                InputFieldsCheck = CheckEvaluated.Passed;

                InputFieldsErrorMessage = string.Empty;

                if (SelectedGeocodeLevel.Id != GeocodeLevelsEnum.Basic || SelectedAddressStyle.Id == AddressStyleOptions.Singleline)
                {
                    if (InputTableColGeocodeRequestMapping != null)
                    {
                        if (IsInputOutputFieldSelectionEmpty(InputTableColGeocodeRequestMapping.AddressLine1))
                        {
                            InputFieldsErrorMessage = Resources.InputFieldsValidationErrorForAddress;
                            InputFieldsCheck = CheckEvaluated.Failed;
                        }
                    }
                    else
                    {
                        InputFieldsCheck = CheckEvaluated.Failed;
                        InputFieldsErrorMessage = Resources.InputFieldsValidationErrorForAddress;
                    }
                }

                if (SelectedAddressStyle.Id == AddressStyleOptions.Multiline)
                {
                    if (InputTableColGeocodeRequestMapping != null)
                    {
                        if (IsInputOutputFieldSelectionEmpty(InputTableColGeocodeRequestMapping.Municipality)
                            && IsInputOutputFieldSelectionEmpty(InputTableColGeocodeRequestMapping.PostalCode))
                        {
                            InputFieldsCheck = CheckEvaluated.Failed;
                            if (string.IsNullOrEmpty(InputFieldsErrorMessage))
                                InputFieldsErrorMessage = Resources.InputFieldsValidationErrorForPostal;
                            else
                                InputFieldsErrorMessage = InputFieldsErrorMessage + "\n" + Resources.InputFieldsValidationErrorForPostal;
                        }
                    }
                    else
                    {
                        InputFieldsCheck = CheckEvaluated.Failed;
                        if (string.IsNullOrEmpty(InputFieldsErrorMessage))
                            InputFieldsErrorMessage = Resources.InputFieldsValidationErrorForPostal;
                        else
                            InputFieldsErrorMessage = InputFieldsErrorMessage + "\n" + Resources.InputFieldsValidationErrorForPostal;

                    }


                }
            }
            catch (Exception)
            {
                InputFieldsErrorMessage = string.Empty;
                InputFieldsCheck = CheckEvaluated.NotEvaluated;
            }
        }

        /// <summary>
        /// Clears four messages and all five check states; the output table's write-access message
        /// is not cleared here but at the start of CheckOutputTable.
        /// </summary>
        private void ResetDataCheckValues()
        {
            CountryErrorMessage = string.Empty;
            OutputFieldsErrorMessage = string.Empty;
            InputFieldsErrorMessage = string.Empty;
            LatLongErrorMessage = string.Empty;

            CountryCheck = CheckEvaluated.NotEvaluated;
            LatLongFieldCheck = CheckEvaluated.NotEvaluated;
            OutputFieldsCheck = CheckEvaluated.NotEvaluated;
            OutputTableCheck = CheckEvaluated.NotEvaluated;
            InputFieldsCheck = CheckEvaluated.NotEvaluated;
        }


        /// <summary>
        /// A null table counts as having no pending edits.
        /// </summary>
        private bool CheckForPendingEdits(ITable table)
        {
            return table != null && table.PendingEdits();
        }

        /// <summary>
        /// Shows the modal dialog only when the table has pending edits, owned by the host's main
        /// window through WindowInteropHelper so it stays on top of MapInfo Pro. Commit and Revert
        /// both let geocoding continue after the command runs. Any other result stops the run, and
        /// a table without edits lets it continue straight away.
        /// </summary>
        private bool HandlePendingEdits(ITable table)
        {
            bool processGeocoding = true;
            if (table != null && table.PendingEdits())
            {
                PendingEditsDialog dialog = new PendingEditsDialog(String.Format(Resources.Message_Table_Pending_Edits, table.Alias));
                System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(dialog);
                helper.Owner = _pro.MainHwnd;
                dialog.ShowDialog();
                if (dialog.Result == PendingEditsDialog.PendingEditsDialogResult.Commit)
                {
                    CommitTable(table);
                }
                else if (dialog.Result == PendingEditsDialog.PendingEditsDialogResult.Revert)
                {
                    RevertTable(table);
                }
                else
                {
                    // User Clicked 'Cancel'
                    processGeocoding = false;
                }
            }

            return processGeocoding;
        }

        /// <summary>
        /// Both helpers address the table by its current alias. A failing command is reported as a
        /// MapBasic note with quotes doubled rather than thrown, so the caller continues as if the
        /// command had succeeded.
        /// </summary>
        private void CommitTable(ITable table)
        {
            try
            {
                if (table != null)
                    _pro.RunMapBasicCommand(string.Format("commit table {0}", table.Alias), false);
            }
            catch (Exception exception)
            {
                _pro.RunMapBasicCommand(String.Format("note \"{0}\"", exception.Message.Replace("\"", "\"\"")), true);
            }
        }

        private void RevertTable(ITable table)
        {
            try
            {
                if (table != null)
                    _pro.RunMapBasicCommand(string.Format("rollback table {0}", table.Alias), false);
            }
            catch (Exception exception)
            {
                _pro.RunMapBasicCommand(String.Format("note \"{0}\"", exception.Message.Replace("\"", "\"\"")), true);
            }
        }


        /// <summary>
        /// Starts from the source table's alias and path. In Selection mode only the alias changes
        /// to the selection table's, and a missing selection table returns false to stop geocoding.
        /// Otherwise a non-native table that is not a selection table, written to a separate
        /// output, may have its path replaced by a native copy through ConvertToMdalSupportTable.
        /// </summary>
        private bool PreProcessing(out string inputTablePath, out string inputTableAlias)
        {
            inputTableAlias = SelectedInputTable.Source.Alias;
            inputTablePath = SelectedInputTable.Source.FullPath;
            //Selection 
            if (SelectedRecordToGeoCode.Id == RecordsToGeocodeOptions.Selection)
            {
                var selectionTable = SelectedInputTable.GetSelectionTable();
                if (selectionTable == null)
                    return false;
                inputTableAlias = selectionTable.Alias;
            }
            else
            {
                if (SelectedInputTable.Source.TableType != TableType.Native)
                {
                    if (!SelectedInputTable.IsSelectionTable)
                    {
                        if (SelectedRecordToGeoCode.Id != RecordsToGeocodeOptions.Selection)
                        {
                            if (SelectedOutputTable.DisplayName != Resources.SAME_AS_INPUT)
                            {
                                inputTableAlias = SelectedInputTable.Alias;
                                inputTablePath = ConvertToMdalSupportTable(SelectedInputTable.Source);
                            }
                        }
                    }
                }
            }
            return true;
        }





        /// <summary>
        /// Keeps the original path when the data access library reports it can open the table with
        /// more than read-only access; otherwise it makes a native copy. A null table yields null.
        /// </summary>
        private string ConvertToMdalSupportTable(ITable table)
        {
            string tablePath = null;
            if (table != null)
            {
                tablePath = table.FullPath;
                TableOperations operation;
                var capability = MapInfoDataAccessLibraryHelper.GetTableOpenCapabilities(table, out operation);
                if (!capability || operation == TableOperations.ReadOnly)
                {
                    tablePath = SaveCopyOfTableAsNativeX(table);
                }
            }
            return tablePath;
        }

        /// <summary>
        /// The copy goes to the add-in temp folder under a random name with its extension replaced
        /// by ".tab". For example, "k3f9x2qa.zmt" becomes "k3f9x2qa.tab". Any failure yields a null
        /// path.
        /// </summary>
        private string SaveCopyOfTableAsNativeX(ITable table)
        {
            string tablePath = null;
            if (table != null)
            {
                try
                {
                    tablePath = Path.ChangeExtension(Path.Combine(MapInfoProAddInBase.TempFolderPath, Path.GetRandomFileName()), ".tab");
                    _pro.SaveCopyToNativeX(table, tablePath, "", "");
                }
                catch
                {
                    tablePath = null;
                }
            }
            return tablePath;
        }
        /// <summary>
        /// Create Geocoding Task to kick off the background task to geocode the particular table
        /// </summary>
        /// <param name="inputTablePath"></param>
        /// <param name="inputTableAlias"></param>
        /// <param name="updateTable"></param>
        /// <returns></returns>
        private GeocodingTaskParams CreateGeocodingTaskInput(string inputTablePath, string inputTableAlias, bool updateTable)
        {
            try
            {
                // The output gets a map using the chosen projection, else the grid preference,
                // before the task is built, because the task creates and overwrites points.
                // Failures here are ignored, and the task runs anyway.
                if (!SelectedOutputTable.Source.IsMappable)
                {
                    string gridObject = string.IsNullOrEmpty(_chosenProjection) ? MapBasicUtility.EvalMapBasicCommand("GetPreference(4, 26)") : _chosenProjection;
                    if (!string.IsNullOrEmpty(gridObject))
                        MapBasicUtility.ExecuteMapBasicCommand($"Create Map For {SelectedOutputTable.Source.Alias} {gridObject}");
                }
            }
            catch (Exception)
            {
            }

            // Snapshots the dialog's current selections into the task parameters, so later changes
            // in the dialog do not affect a running task. Points are always created and
            // overwritten, and the commit and revert commands travel with the task so its UI can
            // act on the output's pending edits.
            var geocodingTaskParams = new GeocodingTaskParams
            {
                OutputTableFormat = SelectedOutputTable.Source.DataFormat,
                InputTableColGeocodeRequestMapping = InputTableColGeocodeRequestMapping,
                OutputTableColGeocodeResponseMapping = OutputTableColGeocodeResponseMapping,
                UpdateTable = updateTable,
                GeoCodeMode = (GeocodeModesEnum)SelectedGeocodeMode,
                RecordsToGeocodeOptions = SelectedRecordToGeoCode.Id,
                GeocodeLevel = SelectedGeocodeLevel.Id,
                InputTablePath = inputTablePath,
                InputTableAlias = inputTableAlias,
                OutputTable = SelectedOutputTable.Source,
                MatchMode = SelectedMatchMode.Id,
                OutputDataCase = SelectedOutputDataCase.Id,
                NumberOfRecords = NumberOfRecords,
                CreatePoints = true,
                OverwritePoints = true,
                OutputTableCoordSys = SelectedOutputTable.Source.CoordSys,
                OutputTableCoordSysName = SelectedOutputTable.Source.CoordSysName,
                IsServiceLiApi = IsServiceLiApi,
                CommitOutputCommand = _commitOutputCommand,
                RevertOutputCommand = _revertOutputCommand,
                ServiceName = SelectedServerName,
                BatchSize = GetBatchSizePref(),
                AddressStyle = SelectedAddressStyle.Id
            };
            // Selection mode needs the query description of the selection alias so the task can
            // read only those rows.
            if (SelectedRecordToGeoCode.Id == RecordsToGeocodeOptions.Selection)
            {
                geocodingTaskParams.QueryTableInfo = _pro.GetQueryTableInfo(inputTableAlias);
            }
            else if (SelectedInputTable.IsQuerytable)
            {
                geocodingTaskParams.QueryTableInfo = _pro.GetQueryTableInfo(inputTableAlias);
                geocodingTaskParams.InputTablePath = geocodingTaskParams.QueryTableInfo.Item1.FirstOrDefault();

                if (SelectedOutputTable.FullPath == geocodingTaskParams.InputTablePath)
                    geocodingTaskParams.UpdateTable = true;
                geocodingTaskParams.RecordsToGeocodeOptions = RecordsToGeocodeOptions.Selection;
            }


            // A field counts as mapped when it is non-empty and not the placeholder text.
            bool isAddressField1Mapped = !string.IsNullOrEmpty(InputTableColGeocodeRequestMapping.AddressLine1) && InputTableColGeocodeRequestMapping.AddressLine1 != Resources.EmptyField_Text;
            bool isAddressField2Mapped = !string.IsNullOrEmpty(InputTableColGeocodeRequestMapping.AddressLine2) && InputTableColGeocodeRequestMapping.AddressLine2 != Resources.EmptyField_Text;
            bool isResponseAddressField1Mapped = !string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.AddressLine1) && OutputTableColGeocodeResponseMapping.AddressLine1 != Resources.EmptyField_Text;
            bool isResponseAddressField2Mapped = !string.IsNullOrEmpty(OutputTableColGeocodeResponseMapping.AddressLine2) && OutputTableColGeocodeResponseMapping.AddressLine2 != Resources.EmptyField_Text;

            // Concatenation is requested only when both sides map AddressLine1 without
            // AddressLine2 and the style is single-line. Mapping AddressLine2 on either side, or
            // choosing multi-line, turns it off.
            bool isSingleInputLineMapped = (isAddressField1Mapped && !isAddressField2Mapped);
            bool isOutputResponseMapped = (isResponseAddressField1Mapped && !isResponseAddressField2Mapped);
            geocodingTaskParams.ConcatenateAddress = (isSingleInputLineMapped && isOutputResponseMapped) && (SelectedAddressStyle.Id == AddressStyleOptions.Singleline);
            return geocodingTaskParams;
        }

        /// <summary>
        /// Clears the task reference first, then queues the UI state update through
        /// DispatchService. It then blocks on the UI dispatcher to release the input read lock with
        /// the input GUID, close the temporary selection table and process the output. Finally it
        /// replaces ResultText with the task's message. It reads the dialog's current
        /// SelectedInputTable, not a value saved in the parameters, when deciding whether to close
        /// the selection table.
        /// </summary>
        private void TaskCompletedCallback(GeocodingTaskParams geocodingTaskParams)
        {
            _geoCodingTask = null;

            DispatchService.Dispatch(() =>
            {
                IsGeocodingInProgress = false;
                if (geocodingTaskParams.HasError)
                {
                    ResultText = geocodingTaskParams.ResultMessage;
                    HasError = geocodingTaskParams.HasError;
                }
            });


            var inputTablePath = geocodingTaskParams.InputTablePath;
            var outputTablePath = geocodingTaskParams.OutputTable.FullPath;
            string errMsg = null;
            MapInfoProAddInBase.Ui.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (inputTablePath != outputTablePath)
                    {
                        var inputTable = _pro.Catalog.Tables.GetByPath(inputTablePath);
                        if (inputTable != null && inputTable.InUse())
                        {
                            _pro.RunMapBasicCommand($"set table {inputTable.Alias} inuse Off \"{geocodingTaskParams.InputGuid}\"", false);
                        }
                    }

                    // Closing is attempted only for a Selection run with a named input alias on a
                    // non-query input; failures are swallowed so the output still gets processed.
                    if (geocodingTaskParams.RecordsToGeocodeOptions == RecordsToGeocodeOptions.Selection &&
                        !string.IsNullOrWhiteSpace(geocodingTaskParams.InputTableAlias) && !SelectedInputTable.IsQuerytable)
                    {
                        try
                        {
                            _pro.Catalog.Tables[geocodingTaskParams.InputTableAlias]?.Close();
                        }
                        catch
                        {
                        }
                    }

                    ProcessOutputTable(geocodingTaskParams);

                    ResultText = geocodingTaskParams.ResultMessage;
                }
                catch (Exception e)
                {
                    errMsg = e.Message;
                }
            });
            if (errMsg != null)
            {
                throw new Exception(errMsg);
            }
        }

        /// <summary>
        /// An open output that is in use has its write lock released with the task's output GUID,
        /// and a closed output is opened again by path. Transactions are adopted only when the task
        /// had no error and geocoded at least one record. A failed run, or one that geocoded zero
        /// records, drops the transaction files instead.
        /// </summary>
        private void ProcessOutputTable(GeocodingTaskParams geocodingTaskParams)
        {
            var outputTable = _pro.Catalog.Tables.GetByPath(geocodingTaskParams.OutputTable.FullPath);
            if (outputTable != null)
            {
                if (outputTable.InUse())
                {
                    _pro.RunMapBasicCommand($"set table {outputTable.Alias} inuse Off \"{geocodingTaskParams.OutputGuid}\"", false);
                }
            }
            else
            {
                outputTable = _pro.Catalog.OpenTable(geocodingTaskParams.OutputTable.FullPath);
            }
            if (outputTable != null)
            {
                if (!geocodingTaskParams.HasError && geocodingTaskParams.NumberOfRecordsGeocoded > 0)
                {
                    outputTable.AdoptTransactions();
                }
                else
                {
                    MapInfoDataAccessLibraryHelper.DropTableTransactionFiles(geocodingTaskParams.OutputTable.FullPath);
                }
            }
        }

        #region Command Helpers

        /// <summary>
        /// All five conditions must hold: an input and an output table, a positive record count, no
        /// run in progress, and a LiApi or Spectrum server. For example, a selection of zero rows
        /// keeps Process disabled.
        /// </summary>
        private bool OnProcessCommand_CanExecute(object param)
        {
            return _selectedInputTable != null && SelectedOutputTable != null && NumberOfRecords > 0 && _isGeoCodingInProgress == false && _isServiceLiApiOrSpectrum;
        }

        public bool CanBrowseTable(object commandParameter)
        {
            return true;
        }

        /// <summary>
        /// The parameter "Btn_OutputTable" selects output mode, and any other value, including
        /// null, browses for an input table. The dialog's folder is remembered for next time. A
        /// file already in the list returns without changing the selection. Otherwise the table is
        /// opened and checked for support, and an unsupported table shows a warning and returns. A
        /// supported table is browsed and selected if it then appears in the list.
        /// </summary>
        public void BrowseTable(object commandParameter)
        {
            var isOutputTable = (commandParameter is string commandString) ? commandString == "Btn_OutputTable" : false;
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog
            {
                InitialDirectory = _initialDirectory,
                Title = Resources.OutputTable_Dialog_Title_Text,
                Multiselect = false,
                DefaultExt = ".tab",
                Filter = (isOutputTable) ? Resources.OutputTable_Dialog_Filter_Text : Resources.InputTable_Dialog_Filter_Text,
                FilterIndex = 1,
                CheckPathExists = true
            };


            if (openFileDialog.ShowDialog(_proWindow) == System.Windows.Forms.DialogResult.OK)
            {
                var fileName = openFileDialog.FileName;
                FileInfo fileInfo = new System.IO.FileInfo(fileName);
                if(fileInfo.Directory != null)
                {
                    _initialDirectory = fileInfo.Directory.FullName;
                    fileInfo = null;
                }

                if (isOutputTable)
                {
                    if (OutputTableCollection == null)
                    {
                        MapBasicUtility.ExecuteMapBasicCommand($"open table \"{fileName}\"");
                    }
                    else
                    {
                        var outputTable = OutputTableCollection.FirstOrDefault(x => x.FullPath == fileName);
                        if (outputTable != null)
                        {
                            openFileDialog.Dispose();
                            return;
                        }
                        MapBasicUtility.ExecuteMapBasicCommand($"open table \"{fileName}\"");
                    }

                    if (!MiTableListManager.Instance.IsTableSupportedForOutputTable(fileName, out var warning))
                    {
                        System.Windows.MessageBox.Show(warning, GeocodeAddin.Properties.Resources.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                        openFileDialog.Dispose();
                        return;
                    }
                    var table = OutputTableCollection?.FirstOrDefault(x => x.FullPath == fileName);
                    if (table != null)
                    {
                        MapBasicUtility.ExecuteMapBasicCommand($"browse * from \"{table.Alias}\"");
                        SelectedOutputTable = table;
                    }
                }
                else
                {
                    if (InputTableCollection == null)
                    {
                        MapBasicUtility.ExecuteMapBasicCommand($"open table \"{fileName}\"");
                    }
                    else
                    {
                        var inputTable = InputTableCollection.FirstOrDefault(x => x.FullPath == fileName);
                        if (inputTable != null)
                        {
                            openFileDialog.Dispose();
                            return;
                        }
                        MapBasicUtility.ExecuteMapBasicCommand($"open table \"{fileName}\"");
                    }

                    if (!MiTableListManager.Instance.IsTableSupportedForInputTable(fileName, out var warning))
                    {
                        System.Windows.MessageBox.Show(warning, GeocodeAddin.Properties.Resources.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                        openFileDialog.Dispose();
                        return;
                    }
                    var table = InputTableCollection?.FirstOrDefault(x => x.FullPath == fileName);
                    if (table != null)
                    {
                        MapBasicUtility.ExecuteMapBasicCommand($"browse * from \"{table.Alias}\"");
                        SelectedInputTable = table;
                    }
                }
            }
            openFileDialog.Dispose();

        }

        /// <summary>
        /// Public entry point that rebuilds the country list exactly as the constructor and the
        /// settings dialog do.
        /// </summary>
        public void PopulateCountry(object commandParameter)
        {
            PopulateCountries();
        }

        /// <summary>
        /// Starts from an empty request mapping. An empty table list also clears the input
        /// selection, which re-enters SelectedInputTable only if a table was selected. For a
        /// selected table the field list is rebuilt, and the mapping comes from the table's saved
        /// metadata, else from the default column matching, else stays empty. The LiApi cost is
        /// then refreshed.
        /// </summary>
        private void ResetInputFieldComboBoxes()
        {
            InputTableColGeocodeRequestMapping = new GeocodeRequest();

            if (InputTableCollection != null && InputTableCollection.Count > 0)
            {
                InputFieldNames?.Clear();
                InputFieldNames = new FieldsCollection(SelectedInputTable);
            }
            else
            {
                InputFieldNames?.Clear();
                InputFieldNames = new FieldsCollection();
                SelectedInputTable = null;
            }


            if (SelectedInputTable != null)
            {
                InputFieldNames?.Clear();
                InputFieldNames = new FieldsCollection(SelectedInputTable);

                var utility = GetGeoCodeAddInUtilityInstance();
                utility.LoadFieldPreferences();


                var request = utility.SelectColumnsUsingInputTableMetadata(SelectedInputTable.Source) ??
                              utility.SelectColumnsUsingInputDefaults(InputFieldNames);


                if (request == null)
                    request = new GeocodeRequest();
                InputTableColGeocodeRequestMapping = request;
                if (IsServiceLiApi)
                {
                    RefreshCost();
                }

            }
        }

        /// <summary>
        /// The lock makes UI code and worker tasks share one utility instance even when they ask
        /// for it at the same moment.
        /// </summary>
        private GeocodeAddInUtility GetGeoCodeAddInUtilityInstance()
        {
            lock (locker)
            { 
                return _geoCodeAddInUtility ?? (_geoCodeAddInUtility = new GeocodeAddInUtility(_pro));
            }
        }
        /// <summary>
        /// Mirrors the input reset. The response mapping comes from metadata, then defaults, then
        /// empty, and RemoveMissingColumns clears any names the output table lacks, so a stale
        /// metadata entry cannot point at a column that is gone.
        /// </summary>
        private void ResetOutputFieldComboBoxes()
        {
            OutputTableColGeocodeResponseMapping = new GeocodeResponse();

            if (OutputTableCollection != null && OutputTableCollection.Count > 0)
            {
                OutputFieldNames?.Clear();
                OutputFieldNames = new FieldsCollection(SelectedOutputTable);
            }
            else
            {
                OutputFieldNames?.Clear();
                OutputFieldNames = new FieldsCollection();
                SelectedOutputTable = null;
            }


            if (SelectedOutputTable != null)
            {
                OutputFieldNames?.Clear();
                OutputFieldNames = new FieldsCollection(SelectedOutputTable);

                var utility = GetGeoCodeAddInUtilityInstance();
                utility.LoadFieldPreferences();
                GeocodeResponse response = utility.SelectColumnsUsingOutputTableMetadata(SelectedOutputTable.Source) ??
                                            utility.SelectColumnsUsingOutputDefaults(OutputFieldNames) ??
                                           new GeocodeResponse();

                OutputTableColGeocodeResponseMapping = RemoveMissingColumns(SelectedOutputTable.Source, response);
            }
        }

        /// <summary>
        /// Returns true for any non-empty name, including the placeholder text, so
        /// RemoveMissingColumns also clears a placeholder that is not a real column name.
        /// </summary>
        private bool ColumnHasValue(string columnName)
        {
            return !string.IsNullOrEmpty(columnName) || columnName == Resources.EmptyField_Text;
        }

        /// <summary>
        /// Clears, in place, each of the fourteen response fields whose name matches no column of
        /// the table exactly, case included. For example, a saved "Lat" on a table that only has
        /// "Latitude" becomes empty, and CheckLatLong then reports the field as not mapped. A null
        /// response is returned unchanged.
        /// </summary>
        private GeocodeResponse RemoveMissingColumns(ITable table, GeocodeResponse response)
        {
            if (response != null)
            {
                if (ColumnHasValue(response.AddressLine1) &&
                    table.Columns.All(x => x.Name != response.AddressLine1))
                {
                    response.AddressLine1 = string.Empty;
                }
                if (ColumnHasValue(response.AddressLine2) &&
                    table.Columns.All(x => x.Name != response.AddressLine2))
                {
                    response.AddressLine2 = string.Empty;
                }
                if (ColumnHasValue(response.FormattedAddress) &&
                    table.Columns.All(x => x.Name != response.FormattedAddress))
                {
                    response.FormattedAddress = string.Empty;
                }
                if (ColumnHasValue(response.Longitude) &&
                    table.Columns.All(x => x.Name != response.Longitude))
                {
                    response.Longitude = string.Empty;
                }
                if (ColumnHasValue(response.Latitude) &&
                    table.Columns.All(x => x.Name != response.Latitude))
                {
                    response.Latitude = string.Empty;
                }
                if (ColumnHasValue(response.Municipality) &&
                    table.Columns.All(x => x.Name != response.Municipality))
                {
                    response.Municipality = string.Empty;
                }
                if (ColumnHasValue(response.CountrySubdivision) &&
                    table.Columns.All(x => x.Name != response.CountrySubdivision))
                {
                    response.CountrySubdivision = string.Empty;
                }
                if (ColumnHasValue(response.PostalCode) &&
                    table.Columns.All(x => x.Name != response.PostalCode))
                {
                    response.PostalCode = string.Empty;
                }
                if (ColumnHasValue(response.CountrySecondarySubdivision) &&
                    table.Columns.All(x => x.Name != response.CountrySecondarySubdivision))
                {
                    response.CountrySecondarySubdivision = string.Empty;
                }
                if (ColumnHasValue(response.SecondaryPostalCode) &&
                    table.Columns.All(x => x.Name != response.SecondaryPostalCode))
                {
                    response.SecondaryPostalCode = string.Empty;
                }
                if (ColumnHasValue(response.PlaceName) &&
                    table.Columns.All(x => x.Name != response.PlaceName))
                {
                    response.PlaceName = string.Empty;
                }
                if (ColumnHasValue(response.MunicipalitySubdivision) &&
                    table.Columns.All(x => x.Name != response.MunicipalitySubdivision))
                {
                    response.MunicipalitySubdivision = string.Empty;
                }
                if (ColumnHasValue(response.Country) &&
                    table.Columns.All(x => x.Name != response.Country))
                {
                    response.Country = string.Empty;
                }
                if (ColumnHasValue(response.ResultCode) &&
                    table.Columns.All(x => x.Name != response.ResultCode))
                {
                    response.ResultCode = string.Empty;
                }
            }

            return response;
        }

        private void ResetError()
        {
            HasError = false;
            ResultText = string.Empty;
        }

        /// <summary>
        /// An empty or null message clears HasError while still replacing the text.
        /// </summary>
        private void SetError(string errorMessage)
        {
            ResultText = errorMessage;
            HasError = !string.IsNullOrEmpty(errorMessage);
        }

        #endregion

        /// <summary>
        /// Clears any shown error and removes the credential stored under the LiApi base URI with
        /// the name "LiApiToken".
        /// </summary>
        public void InvalidateLiApiCredentials(LiApiCredentialsEventArgs.LiApiEventType eventType)
        {
            ResetError();
            CredentialManager.DefaultCredentialManager.Credentials.Remove(MapInfo.MiPro.MiLiApiClient.CommerceCloudApiUris.BaseUri, "LiApiToken");
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Event raised when any public property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="e">Arguments to the event.</param>
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">Name of the property that has
        /// changed.</param>
        protected void OnPropertyChanged(String propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        }

        #endregion

        /// <summary>
        /// Re-raises the two collection notifications so bindings read them again; reading
        /// OutputTableCollection may create it now if an input table exists.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(InputTableCollection));
            OnPropertyChanged(nameof(OutputTableCollection));
        }

        /// <summary>
        /// Unregisters the input collection and detaches the two handlers attached when the getter
        /// created it, then unregisters the output collection if one exists. The window is closed
        /// only when the parameter is an IWindowInfo.
        /// </summary>
        public void CloseWindow(object commandParameter)
        {
            if (InputTableCollection != null)
            {
                InputTableCollection.UnRegister();
                InputTableCollection.TableAddedEvent -= InputTableCollection_TableAddedEvent;
                InputTableCollection.TableSelectionChanged -= InputTableCollection_TableSelectionChanged;
            }
            OutputTableCollection?.UnRegister();
            (commandParameter as IWindowInfo)?.Close();
        }

        /// <summary>
        /// The list is reset at once to just the multi-country entry, which stays when the server
        /// is neither LiApi nor Spectrum. Otherwise countries are fetched on a worker at Best
        /// level. The default is chosen in order: the previously selected ISO code, the current
        /// culture's region, "USA", then the first entry. An ArgumentNullException reports that no
        /// country is selected, and other errors except a thread abort are shown with their
        /// message.
        /// </summary>
        private void PopulateCountries()
        {
            // Captured before the reset so that a reload, for example after changing servers,
            // keeps the user's country when the new list still has it.
            var lastSelectedCountry = SelectedCountry;
            Countries = new List<CountryInfo>
            {
                new CountryInfo(Resources.MultiCountry, Resources.MultiCountry)
            };
            SelectedCountry = Countries[0];
            if (!_isServiceLiApiOrSpectrum)
                return;
            BackgroundTaskList.Add(Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = _currentCulture;
                    Thread.CurrentThread.CurrentUICulture = _currentUICulture;
                    var utility = GetGeoCodeAddInUtilityInstance();
                    var countries = utility.GetCountries(GeocodeLevelsEnum.Best) ?? new List<CountryInfo>();
                    countries.Insert(0, new CountryInfo(Resources.MultiCountry, Resources.MultiCountry));

                    CountryInfo defaultCountry = null;
                    if (lastSelectedCountry != null)
                        defaultCountry = countries.FirstOrDefault(c => c.ThreeLetterIsoRegionName == lastSelectedCountry.ThreeLetterIsoRegionName);
                    if (defaultCountry == null)
                    {
                        var country = new RegionInfo(CultureInfo.CurrentCulture.LCID);
                        defaultCountry = countries.FirstOrDefault(c => c.ThreeLetterIsoRegionName == country.ThreeLetterISORegionName);
                        if (defaultCountry == null)
                        {
                            defaultCountry = countries.FirstOrDefault(c => c.ThreeLetterIsoRegionName == "USA");
                            if (defaultCountry == null && countries.Count > 0)
                            {
                                defaultCountry = countries[0];
                            }
                        }
                    }

                    DispatchService.Dispatch(() =>
                    {
                        Countries = countries;
                        SelectedCountry = defaultCountry;
                    });
                }
                catch (Exception ex)
                {
                    if (ex is ArgumentNullException)
                    {
                        DispatchService.Dispatch(() =>
                        {
                            SetError(GeocodeAddin.Properties.Resources.ServerError + GeocodeAddin.Properties.Resources.NoCountrySelected);
                        });
                    }
                    else if (!(ex is ThreadAbortException))
                    {
                        DispatchService.Dispatch(() =>
                        {
                            SetError(GeocodeAddin.Properties.Resources.ServerError + ex.Message);
                        });
                    }
                }
            }));
        }

        /// <summary>
        /// A null column, such as a mapped name with no matching column, counts as not numeric.
        /// </summary>
        private static bool IsColumnFloatOrDecimal(IColumn column)
        {
            if (column != null)
            {
                return column.Type == ColumnType.Float || column.Type == ColumnType.Decimal;
            }
            return false;
        }

        /// <summary>
        /// The placeholder text shown in the combo boxes counts as no selection, just like an empty
        /// string.
        /// </summary>
        private static bool IsInputOutputFieldSelectionEmpty(string field)
        {
            return string.IsNullOrEmpty(field) || field == Resources.EmptyField_Text;
        }

        /// <summary>
        /// Cancels and disposes the running task, then releases the output's write lock with the
        /// task's output GUID if the table is still in use. With no task running, the null field
        /// throws and the catch makes the call a no-op, as it does for any other failure here.
        /// </summary>
        public void CancelGeocoding()
        {
            try
            {
                _geoCodingTask.CancelAsync();
                _geoCodingTask.Dispose();
                var outputTable = _pro.Catalog.Tables.GetByPath(_geoCodingTask.Params.OutputTable.FullPath);
                if (outputTable != null && outputTable.InUse())
                {
                    _pro.RunMapBasicCommand($"set table {outputTable.Alias} inuse Off \"{_geoCodingTask.Params.OutputGuid}\"", false);
                }
            }
            catch (Exception)
            {


            }

        }
    }
}
