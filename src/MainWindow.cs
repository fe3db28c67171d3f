/*
 * Runs the main window of a desktop telemetry advisor: it loads lap recordings (.ibt or .sshrec),
 * splits them into complete laps, runs them through the analysis service with the current setup
 * and the symptoms the user ticked, and binds the results to observable collections and text
 * properties. Every analysis path goes through ReanalyzeLoadedRecording or ApplyAnalysis, which
 * clear and refill all result collections, so any change to lap choice, symptoms, setup or
 * language re-renders everything. Loading, comparing and importing are gated by EnsureLicensed,
 * and the license, update and car-database checks run as fire-and-forget tasks from the
 * constructor. Settings persist through SaveState on each change of API URL, user ID, driver name
 * or language.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using SetupAdvisor.Models;
using SetupAdvisor.Services;

namespace SetupAdvisor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Native call used only by ApplyNativeTitleBarTheme; it returns an HRESULT, where 0 means the
    /// attribute was applied.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int attributeValue, int attributeSize);

    /// <summary>
    /// Attribute 20 is tried first and attribute 19 only when that call returns a non-zero result,
    /// so both constants are needed.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeBefore2004 = 19;
    /// <summary>
    /// Used when the stored API base is blank and as the replacement for an invalid base in
    /// NormalizeApiEndpointBase.
    /// </summary>
    private const string DefaultApiBaseUrl = "https://api.setup-service.example/api";

    /// <summary>
    /// Each service is created once per window and shared by all handlers; the window itself holds
    /// the loaded recording, setup and license state that is passed to them.
    /// </summary>
    private readonly RecordingFileService _recordingFileService = new();
    private readonly IbtTelemetryFileService _ibtTelemetryFileService = new();
    private readonly TelemetryAnalysisService _telemetryAnalysisService = new();
    private readonly IrsdkSetupService _irsdkSetupService = new();
    private readonly SetupHtmlImportService _setupHtmlImportService = new();
    private readonly SetupAdvisorRecordingService _recordingService = new();
    private readonly SetupAdvisorAccessService _accessService = new();
    private readonly StoreLicenseService _storeLicenseService = new();
    private readonly SetupAdvisorStateService _stateService = new();
    private readonly AppUpdateService _appUpdateService = new();
    private readonly LocalizationService _localization = new();

    /// <summary>
    /// Setup fed into every analysis through BuildTuningIntent; it is replaced by a recording
    /// header setup, an HTML import or a live read, and each of those paths only assigns a non-null
    /// snapshot.
    /// </summary>
    private SetupSnapshot _liveSetup = new();
    private string _apiBaseUrl = DefaultApiBaseUrl;
    /// <summary>
    /// A value above zero makes the constructor run a license check at startup, and the value also
    /// decides IsAdminMode.
    /// </summary>
    private int _licenseIracingUserId;
    private string _licenseDriverName = string.Empty;
    /// <summary>
    /// Gate for EnsureLicensed and ReanalyzeLoadedRecording; it is only set by
    /// CheckLicenseInternalAsync, which sets it to false when the check throws.
    /// </summary>
    private bool _isLicensed;
    private string _licenseStatusSummary = "";
    private string _licenseMessage = "";
    private string _licenseLinkUrl = string.Empty;
    private string _updateStatusSummary = "";
    private string _updateMessage = "";
    private string _availableUpdateVersion = "-";
    private string _statusText = "";
    private string _recordingTitle = "";
    private string _recordingSubtitle = "";
    private string _correctionEventsText = "0";
    private string _eventRateText = "0.0 events per minuut";
    private string _dominantPattern = "";
    private string _confidenceText = "";
    private string _peakSeverityText = "0.0";
    private string _averageSpeedText = "";
    private string _summaryText = "";
    private string _fullThrottleSummaryText = "";
    private string _trackMapPathData = "";
    private string _trackMapStatusText = "";
    private TrackMapMarker? _selectedTrackMapMarker;
    /// <summary>
    /// Master list of markers from the last analysis; TrackMapMarkers only ever holds restyled
    /// copies of these, so filters can be changed and reset without losing the original markers.
    /// </summary>
    private readonly List<TrackMapMarker> _allTrackMapMarkers = new();
    /// <summary>
    /// Phase and group filters plus the show flag are read by RenderTrackMapMarkers; each click
    /// handler sets all three before rendering so no stale filter survives.
    /// </summary>
    private string? _selectedPhaseLabel;
    private string? _selectedMarkerGroup;
    private bool _showTrackMapMarkers = true;
    private string _setupSourceText = "";
    /// <summary>
    /// The recording and its path are always assigned together, and ReanalyzeLoadedRecording does
    /// nothing unless both are set.
    /// </summary>
    private RecordingData? _loadedRecording;
    private string? _loadedRecordingPath;
    private string _setupDirectionUpdateStatus = "";
    private bool _isMenuCollapsed;
    private Button? _activeNavigationButton;
    private LanguageOption _selectedLanguage = LanguageOption.Dutch;
    /// <summary>
    /// Release found by the last update check; null means none was found or the check failed, and
    /// InstallUpdateAsync checks again when it is null.
    /// </summary>
    private AppUpdateRelease? _pendingUpdate;
    private LapSelectionItem? _selectedLapSelection;
    /// <summary>
    /// Set while PopulateLapSelections rebuilds the lap list so that setting SelectedLapSelection
    /// does not start an analysis before the setup source is resolved.
    /// </summary>
    private bool _suppressLapSelectionAnalysis;
    /// <summary>
    /// A lap counts as complete only if its samples start at or before 2% of the lap and reach at
    /// least 98%; for example a group spanning 0.01 to 0.99 passes, one starting at 0.05 does not.
    /// </summary>
    private const double CompleteLapStartMaximum = 0.02;
    private const double CompleteLapFinishMinimum = 0.98;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The order matters: LoadState sets the language before ApplyLocalizedStartupText fills the
    /// texts, and the saved user ID must be loaded before it decides whether to start the license
    /// check. The sync, update and license calls are not awaited, so their results arrive later on
    /// the UI thread. The title-bar theme is hooked to both SourceInitialized and Loaded because
    /// the window handle does not exist yet while the constructor runs.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Title = "IxlaRio SetupAdvisor v" + CurrentVersion();
        DataContext = this;
        InitializeSetupSymptoms();
        LoadState();
        ApplyLocalizedStartupText();
        // Discarded task; the method catches all exceptions itself, so a failed sync leaves no
        // unobserved error.
        _ = SyncCarSetupDatabaseInternalAsync();
        if (!IsStoreBuild)
        {
            _ = CheckForUpdatesInternalAsync(showNoUpdateMessage: false, promptToInstall: true);
        }

        // With IsStoreBuild fixed to false, this runs only when a saved user ID above zero was
        // loaded by LoadState.
        if (IsStoreBuild || LicenseIracingUserId > 0)
        {
            _ = CheckLicenseInternalAsync(startupCheck: true);
        }

        SourceInitialized += (_, _) => ApplyNativeTitleBarTheme();
        Loaded += (_, _) => ApplyNativeTitleBarTheme();

        ShowAdvisor();
    }

    /// <summary>
    /// Bound collections; ApplyAnalysis clears and refills each of the result collections on every
    /// analysis, and SetupSymptoms is built once by InitializeSetupSymptoms.
    /// </summary>
    public ObservableCollection<PhaseBreakdown> PhaseBreakdowns { get; } = new();
    public ObservableCollection<AdviceCard> AdviceCards { get; } = new();
    public ObservableCollection<AdviceCard> DrivingStyleCards { get; } = new();
    public ObservableCollection<AdviceCard> SetupAdviceCards { get; } = new();
    public ObservableCollection<TrackMapMarker> TrackMapMarkers { get; } = new();
    public ObservableCollection<LapSelectionItem> LapSelections { get; } = new();
    public ObservableCollection<LapFullThrottleMetric> FullThrottleLaps { get; } = new();
    public ObservableCollection<SetupSymptomViewModel> SetupSymptoms { get; } = new();

    public LocalizationService Loc => _localization;

    public ObservableCollection<LanguageOption> LanguageOptions { get; } = new()
    {
        LanguageOption.Dutch,
        LanguageOption.English
    };

    /// <summary>
    /// Null or the same language is ignored; otherwise the localization service is switched first,
    /// the choice is saved, and then all texts are rebuilt, which reanalyzes a loaded recording in
    /// the new language.
    /// </summary>
    public LanguageOption SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (value is null || !SetField(ref _selectedLanguage, value))
            {
                return;
            }

            _localization.SetLanguage(value.Code);
            SaveState();
            RefreshLocalizedText();
        }
    }

    /// <summary>
    /// All Store and team branches in this window key off this flag; with it false, the team
    /// license, the update feed and the Link Twitch flow are the paths that run.
    /// </summary>
    public static bool IsStoreBuild => false;
    public Visibility TeamLicenseVisibility => IsStoreBuild ? Visibility.Collapsed : Visibility.Visible;
    public Visibility StoreLicenseVisibility => IsStoreBuild ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TeamUpdateVisibility => IsStoreBuild ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Computed with no backing field, so every place that changes symptoms raises its change by
    /// hand. It takes the active symptoms, sorts them by severity from high to low and joins the
    /// first four titles in lower case; with five active at severities 3, 1, 4, 2, 4 the severity-1
    /// item is dropped, and equal severities keep their list order.
    /// </summary>
    public string SetupDirectionSummary
    {
        get
        {
            var active = SetupSymptoms.Where(item => item.IsActive).ToList();
            if (active.Count == 0)
            {
                return T("NoManualSymptoms");
            }

            var names = string.Join(", ", active
                .OrderByDescending(item => item.Severity)
                .Take(4)
                .Select(item => item.Title.ToLowerInvariant()));
            return Tf("ManualSymptomsActiveFormat", names);
        }
    }

    public string SetupDirectionUpdateStatus
    {
        get => _setupDirectionUpdateStatus;
        set => SetField(ref _setupDirectionUpdateStatus, value);
    }

    /// <summary>
    /// A real change of lap starts a full reanalysis of the loaded recording unless
    /// PopulateLapSelections is rebuilding the list.
    /// </summary>
    public LapSelectionItem? SelectedLapSelection
    {
        get => _selectedLapSelection;
        set
        {
            if (!SetField(ref _selectedLapSelection, value))
            {
                return;
            }

            if (!_suppressLapSelectionAnalysis)
            {
                ReanalyzeLoadedRecording();
            }
        }
    }

    public TrackMapMarker? SelectedTrackMapMarker
    {
        get => _selectedTrackMapMarker;
        set => SetField(ref _selectedTrackMapMarker, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    public string RecordingTitle
    {
        get => _recordingTitle;
        set => SetField(ref _recordingTitle, value);
    }

    public string RecordingSubtitle
    {
        get => _recordingSubtitle;
        set => SetField(ref _recordingSubtitle, value);
    }

    public string CorrectionEventsText
    {
        get => _correctionEventsText;
        set => SetField(ref _correctionEventsText, value);
    }

    public string EventRateText
    {
        get => _eventRateText;
        set => SetField(ref _eventRateText, value);
    }

    public string DominantPattern
    {
        get => _dominantPattern;
        set => SetField(ref _dominantPattern, value);
    }

    public string ConfidenceText
    {
        get => _confidenceText;
        set => SetField(ref _confidenceText, value);
    }

    public string PeakSeverityText
    {
        get => _peakSeverityText;
        set => SetField(ref _peakSeverityText, value);
    }

    public string AverageSpeedText
    {
        get => _averageSpeedText;
        set => SetField(ref _averageSpeedText, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        set => SetField(ref _summaryText, value);
    }

    public string FullThrottleSummaryText
    {
        get => _fullThrottleSummaryText;
        set => SetField(ref _fullThrottleSummaryText, value);
    }

    public string TrackMapPathData
    {
        get => _trackMapPathData;
        set => SetField(ref _trackMapPathData, value);
    }

    public string TrackMapStatusText
    {
        get => _trackMapStatusText;
        set => SetField(ref _trackMapStatusText, value);
    }

    public string SetupSourceText
    {
        get => _setupSourceText;
        set => SetField(ref _setupSourceText, value);
    }

    public string ApiBaseUrl
    {
        get => _apiBaseUrl;
        set
        {
            if (SetField(ref _apiBaseUrl, value))
            {
                SaveState();
            }
        }
    }

    /// <summary>
    /// IsAdminMode depends on this ID, so its change is raised here as well, and the ID is saved on
    /// each change.
    /// </summary>
    public int LicenseIracingUserId
    {
        get => _licenseIracingUserId;
        set
        {
            if (SetField(ref _licenseIracingUserId, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAdminMode)));
                SaveState();
            }
        }
    }

    public string LicenseDriverName
    {
        get => _licenseDriverName;
        set
        {
            if (SetField(ref _licenseDriverName, value))
            {
                SaveState();
            }
        }
    }

    public bool IsLicensed
    {
        get => _isLicensed;
        private set => SetField(ref _isLicensed, value);
    }

    /// <summary>
    /// Computed on each read from the shared admin service; it gates the car-database editor.
    /// </summary>
    public bool IsAdminMode => AdminAccessService.Current.IsAdmin(LicenseIracingUserId);

    public string LicenseStatusSummary
    {
        get => _licenseStatusSummary;
        private set => SetField(ref _licenseStatusSummary, value);
    }

    public string LicenseMessage
    {
        get => _licenseMessage;
        private set => SetField(ref _licenseMessage, value);
    }

    public string UpdateStatusSummary
    {
        get => _updateStatusSummary;
        private set => SetField(ref _updateStatusSummary, value);
    }

    public string UpdateMessage
    {
        get => _updateMessage;
        private set => SetField(ref _updateMessage, value);
    }

    public string AvailableUpdateVersion
    {
        get => _availableUpdateVersion;
        private set => SetField(ref _availableUpdateVersion, value);
    }

    /// <summary>
    /// Fills every status text with its placeholder in the current language; SetupDirectionSummary
    /// is raised by hand because it has no setter.
    /// </summary>
    private void ApplyLocalizedStartupText()
    {
        LicenseStatusSummary = T("NotChecked");
        LicenseMessage = IsStoreBuild ? T("StoreLicenseInitial") : T("TeamLicenseInitial");
        UpdateStatusSummary = T("NotChecked");
        UpdateMessage = T("UpdateInitial");
        StatusText = T("NoTelemetryLoaded");
        RecordingTitle = T("NoFileYet");
        RecordingSubtitle = T("LoadIbtToAnalyze");
        EventRateText = "0.0 events per minuut";
        DominantPattern = T("NoAnalysisYet");
        ConfidenceText = T("ConfidenceAfterAnalysis");
        AverageSpeedText = Tf("AverageSpeedFormat", 0);
        SummaryText = T("LoadTelemetrySummary");
        FullThrottleSummaryText = T("FullThrottleAfterLoad");
        TrackMapStatusText = T("TrackMapAfterLoad");
        SetupSourceText = T("LiveSetupNotLoaded");
        RefreshSetupSymptomsText();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SetupDirectionSummary)));
    }

    /// <summary>
    /// When a recording is loaded, the early return leaves all analysis texts to
    /// ReanalyzeLoadedRecording, which rebuilds them in the new language; otherwise the
    /// placeholders are reset. The setup source text is only reset when no setup is held, so an
    /// imported setup stays described.
    /// </summary>
    private void RefreshLocalizedText()
    {
        // The collapsed menu shows the fixed abbreviation, which must not be replaced by the
        // translated title.
        if (!_isMenuCollapsed)
        {
            SetupDirectionButton.Content = T("SetupDirectionMenu");
        }
        LicenseStatusSummary = IsLicensed ? T("LicenseActive") : T("NotChecked");
        LicenseMessage = IsLicensed
            ? IsStoreBuild ? T("StoreLicenseActive") : T("TwitchTrialActive")
            : IsStoreBuild ? T("StoreLicenseInitial") : T("TeamLicenseInitial");
        // Update texts are rebuilt from _pendingUpdate, so a found release keeps being announced
        // after a language change.
        UpdateStatusSummary = IsStoreBuild ? T("StoreUpdates") : _pendingUpdate is not null ? T("UpdateAvailable") : T("NotChecked");
        UpdateMessage = IsStoreBuild ? T("StoreUpdatesBody") : _pendingUpdate is not null ? UpdateReadyMessage(_pendingUpdate) : T("UpdateInitial");
        RefreshSetupSymptomsText();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SetupDirectionSummary)));

        if (_loadedRecording is not null)
        {
            ReanalyzeLoadedRecording();
            return;
        }

        StatusText = IsLicensed ? T("LicenseActiveSentence") : T("NoTelemetryLoaded");
        RecordingTitle = T("NoFileYet");
        RecordingSubtitle = T("LoadIbtToAnalyze");
        EventRateText = "0.0 events per minuut";
        DominantPattern = T("NoAnalysisYet");
        ConfidenceText = T("ConfidenceAfterAnalysis");
        AverageSpeedText = Tf("AverageSpeedFormat", 0);
        SummaryText = T("LoadTelemetrySummary");
        FullThrottleSummaryText = T("FullThrottleAfterLoad");
        TrackMapStatusText = T("TrackMapAfterLoad");
        if (!_liveSetup.HasAnyValue)
        {
            SetupSourceText = T("LiveSetupNotLoaded");
        }
    }

    /// <summary>
    /// Builds the twelve symptom items in a fixed order; that order is the display order and breaks
    /// ties between equal severities in SetupDirectionSummary.
    /// </summary>
    private void InitializeSetupSymptoms()
    {
        SetupSymptoms.Clear();
        AddSetupSymptom(SetupSymptomKey.HighSpeedUndersteer);
        AddSetupSymptom(SetupSymptomKey.ExitInstability);
        AddSetupSymptom(SetupSymptomKey.BrakingInstability);
        AddSetupSymptom(SetupSymptomKey.LowStraightLineSpeed);
        AddSetupSymptom(SetupSymptomKey.LazyTurnIn);
        AddSetupSymptom(SetupSymptomKey.MidCornerOversteer);
        AddSetupSymptom(SetupSymptomKey.CurbInstability);
        AddSetupSymptom(SetupSymptomKey.PowerUndersteer);
        AddSetupSymptom(SetupSymptomKey.FrontLocking);
        AddSetupSymptom(SetupSymptomKey.RearLocking);
        AddSetupSymptom(SetupSymptomKey.PoorTraction);
        AddSetupSymptom(SetupSymptomKey.Bottoming);
    }

    /// <summary>
    /// Texts come from the keys Symptom.{key}.Title, .Description and .Category. Any change on an
    /// item refreshes the summary, but only IsActive and Severity start a reanalysis, so text
    /// updates from RefreshSetupSymptomsText do not rerun the analysis.
    /// </summary>
    private void AddSetupSymptom(SetupSymptomKey key)
    {
        var item = new SetupSymptomViewModel(key,
            T($"Symptom.{key}.Title"),
            T($"Symptom.{key}.Description"),
            T($"Symptom.{key}.Category"),
            _localization);
        item.PropertyChanged += (_, args) =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SetupDirectionSummary)));
            if (args.PropertyName is nameof(SetupSymptomViewModel.IsActive) or nameof(SetupSymptomViewModel.Severity))
            {
                ReanalyzeLoadedRecording();
            }
        };
        SetupSymptoms.Add(item);
    }

    /// <summary>
    /// Updates the text of the existing items in place, which keeps their IsActive and Severity and
    /// the handlers attached in AddSetupSymptom.
    /// </summary>
    private void RefreshSetupSymptomsText()
    {
        foreach (var item in SetupSymptoms)
        {
            item.UpdateText(
                T($"Symptom.{item.Key}.Title"),
                T($"Symptom.{item.Key}.Description"),
                T($"Symptom.{item.Key}.Category"));
        }
    }

    /// <summary>
    /// Switches the menu between a narrow column of 74 and a wide one of 232, with two-letter
    /// labels and centred content in the narrow form.
    /// </summary>
    private void ToggleMenu_OnClick(object sender, RoutedEventArgs e)
    {
        _isMenuCollapsed = !_isMenuCollapsed;
        MenuColumn.Width = new GridLength(_isMenuCollapsed ? 74 : 232);
        MenuTitlePanel.Visibility = _isMenuCollapsed ? Visibility.Collapsed : Visibility.Visible;
        AdvisorButton.Content = _isMenuCollapsed ? "SA" : "SA  SetupAdvisor";
        SetupDirectionButton.Content = _isMenuCollapsed ? "ST" : T("SetupDirectionMenu");
        AdvisorButton.HorizontalContentAlignment = _isMenuCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        SetupDirectionButton.HorizontalContentAlignment = _isMenuCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;
    }

    private void ShowAdvisor_OnClick(object sender, RoutedEventArgs e)
    {
        ShowAdvisor();
    }

    private void ShowSetupDirection_OnClick(object sender, RoutedEventArgs e)
    {
        ShowSetupDirection();
    }

    private void ShowAdvisor()
    {
        AdvisorView.Visibility = Visibility.Visible;
        SetupDirectionView.Visibility = Visibility.Collapsed;
        SetActiveNavigationButton(AdvisorButton);
    }

    private void ShowSetupDirection()
    {
        AdvisorView.Visibility = Visibility.Collapsed;
        SetupDirectionView.Visibility = Visibility.Visible;
        SetActiveNavigationButton(SetupDirectionButton);
    }

    /// <summary>
    /// Each change the item reports fires the handler from AddSetupSymptom, so with a recording
    /// loaded this can run several reanalyses in a row, one per reported change.
    /// </summary>
    private void ClearSetupDirection_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in SetupSymptoms)
        {
            item.IsActive = false;
            item.Severity = 2;
        }
    }

    /// <summary>
    /// The status text reflects whether the reanalysis could run at all: it needs both a loaded
    /// recording and an active license.
    /// </summary>
    private void AnalyzeSetupDirection_Click(object sender, RoutedEventArgs e)
    {
        ReanalyzeLoadedRecording();
        SetupDirectionUpdateStatus = _loadedRecording is not null && IsLicensed
            ? T("AdviceUpdated")
            : T("ChoicesSavedLoadTelemetry");
    }

    /// <summary>
    /// Brushes are looked up on each call; FindResource throws when a key is missing from the
    /// resources, so both brush keys must exist.
    /// </summary>
    private void SetActiveNavigationButton(Button activeButton)
    {
        _activeNavigationButton = activeButton;
        var inactiveBrush = (Brush)FindResource("ShellMenuButtonBrush");
        var activeBrush = (Brush)FindResource("ShellMenuButtonActiveBrush");
        AdvisorButton.Background = ReferenceEquals(activeButton, AdvisorButton) ? activeBrush : inactiveBrush;
        SetupDirectionButton.Background = ReferenceEquals(activeButton, SetupDirectionButton) ? activeBrush : inactiveBrush;
    }

    /// <summary>
    /// The dialog starts in the telemetry folder when that exists and falls back to the recordings
    /// folder.
    /// </summary>
    private void OpenRecording_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "iRacing telemetrie (*.ibt)|*.ibt|Alle bestanden (*.*)|*.*",
            InitialDirectory = ResolveIbtTelemetryFolder() ?? ResolveRecordingsFolder()
        };

        if (dialog.ShowDialog(this) == true)
        {
            LoadRecording(dialog.FileName);
        }
    }

    /// <summary>
    /// Picks the .sshrec file with the most recent last-write time in the top level of the
    /// recordings folder; subfolders are not searched.
    /// </summary>
    private void LoadLatest_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        var folder = ResolveRecordingsFolder();
        if (folder is null || !Directory.Exists(folder))
        {
            MessageBox.Show(this, "De Recordings-map kon niet worden gevonden.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var latestFile = Directory.EnumerateFiles(folder, "*.sshrec", SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();

        if (latestFile is null)
        {
            MessageBox.Show(this, "Er staat nog geen .sshrec-bestand in de Recordings-map.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        LoadRecording(latestFile);
    }

    /// <summary>
    /// The folder is created first so that Explorer opens an existing folder even before the first
    /// recording.
    /// </summary>
    private void OpenRecordingsFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = ResolveRecordingsFolder();
        if (folder is null)
        {
            MessageBox.Show(this, "De Recordings-map kon niet worden gelokaliseerd.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = folder,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Admin-only. The car path falls back from the live setup to the recording header setup and
    /// then to the header car name, and the live setup is passed only when it holds values. After
    /// the modal editor closes, the recording is reanalyzed so that edited car data takes effect.
    /// </summary>
    private void OpenCarDatabase_Click(object sender, RoutedEventArgs e)
    {
        if (!IsAdminMode)
        {
            return;
        }

        var currentCarPath = _liveSetup.CarPath
            ?? _loadedRecording?.Header.Setup.CarPath
            ?? _loadedRecording?.Header.Car;
        var currentSetup = _liveSetup.HasAnyValue ? _liveSetup : _loadedRecording?.Header.Setup;
        var window = new CarSetupSemanticsEditorWindow(
            currentCarPath,
            currentSetup,
            ApiBaseUrl,
            LicenseIracingUserId)
        {
            Owner = this
        };

        window.ShowDialog();
        ReanalyzeLoadedRecording();
    }

    /// <summary>
    /// Empty .ibt files are skipped before sorting, so the newest file with any content is loaded.
    /// </summary>
    private void LoadLatestIbt_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        var folder = ResolveIbtTelemetryFolder();
        if (folder is null || !Directory.Exists(folder))
        {
            MessageBox.Show(this, "De iRacing telemetrie-map kon niet worden gevonden.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var latestFile = Directory.EnumerateFiles(folder, "*.ibt", SearchOption.TopDirectoryOnly)
            .Where(path => new FileInfo(path).Length > 0)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();

        if (latestFile is null)
        {
            MessageBox.Show(this, "Er staat nog geen bruikbaar .ibt bestand in de iRacing telemetrie-map.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        LoadRecording(latestFile);
    }

    /// <summary>
    /// Loads the two newest non-empty .ibt files; the newest becomes the loaded recording and the
    /// other is analyzed only for the comparison card. Both files are read before any window state
    /// changes, so a failed read leaves the previous recording in place.
    /// </summary>
    private void CompareLatestTwoIbt_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        var folder = ResolveIbtTelemetryFolder();
        if (folder is null || !Directory.Exists(folder))
        {
            MessageBox.Show(this, "De iRacing telemetrie-map kon niet worden gevonden.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var files = Directory.EnumerateFiles(folder, "*.ibt", SearchOption.TopDirectoryOnly)
            .Where(path => new FileInfo(path).Length > 0)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Take(2)
            .ToList();

        if (files.Count < 2)
        {
            MessageBox.Show(this, "Er zijn minimaal 2 bruikbare .ibt bestanden nodig om te vergelijken.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var latestPath = files[0];
            var earlierPath = files[1];
            var earlierRecording = _ibtTelemetryFileService.Load(earlierPath);
            var latestRecording = _ibtTelemetryFileService.Load(latestPath);
            _loadedRecording = latestRecording;
            _loadedRecordingPath = latestPath;
            // PopulateLapSelections resets the choice to all laps, so BuildSelectedLapRecording
            // returns the whole latest recording and both runs are analyzed in full with the
            // warmup filter.
            PopulateLapSelections(latestRecording);
            if (latestRecording.Header.Setup.HasAnyValue)
            {
                _liveSetup = latestRecording.Header.Setup;
                SetupSourceText = BuildSetupSourceText(_liveSetup, SelectedLanguage.Code == "en" ? "telemetry" : "telemetrie");
            }
            else
            {
                LoadLiveSetup(showMessageOnFailure: false);
            }

            var earlierAnalysis = _telemetryAnalysisService.Analyze(
                earlierRecording,
                BuildTuningIntent(),
                applyWarmupFilter: true);
            var latestAnalysis = _telemetryAnalysisService.Analyze(
                BuildSelectedLapRecording(),
                BuildTuningIntent(),
                applyWarmupFilter: true);

            // The card must be inserted after ApplyAnalysis because that call clears
            // SetupAdviceCards; any later reanalysis, such as a lap or symptom change, rebuilds
            // the list and drops the comparison card again.
            ApplyAnalysis(latestPath, latestAnalysis);
            var comparisonCard = BuildTelemetryComparisonCard(
                earlierPath,
                earlierRecording,
                earlierAnalysis,
                latestPath,
                latestRecording,
                latestAnalysis);
            // The card is built in Dutch and only translated here when English is selected.
            SetupAdviceCards.Insert(0, SelectedLanguage.Code == "en"
                ? AnalysisResultEnglishLocalizer.Translate(comparisonCard)
                : comparisonCard);
            StatusText = Tf("ComparisonFormat", Path.GetFileName(earlierPath), Path.GetFileName(latestPath));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SetupAdvisor vergelijking", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText = T("TelemetryComparisonFailed");
        }
    }

    private void OpenEarlierIbt_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        var folder = ResolveIbtTelemetryFolder();
        if (folder is null || !Directory.Exists(folder))
        {
            MessageBox.Show(this, "De iRacing telemetrie-map kon niet worden gevonden.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "iRacing telemetry (*.ibt)|*.ibt|Alle bestanden (*.*)|*.*",
            InitialDirectory = folder
        };

        if (dialog.ShowDialog(this) == true)
        {
            LoadRecording(dialog.FileName);
        }
    }

    private void LoadLiveSetup_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        LoadLiveSetup(showMessageOnFailure: true);
    }

    /// <summary>
    /// A file with no setup values is rejected and the previous setup is kept; an accepted import
    /// replaces the setup and reruns the analysis.
    /// </summary>
    private void ImportSetupHtml_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Filter = "iRacing setup export (*.htm;*.html)|*.htm;*.html|Alle bestanden (*.*)|*.*",
            InitialDirectory = @"G:\IXLARIO"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var setup = _setupHtmlImportService.Import(dialog.FileName);
            if (!setup.HasAnyValue)
            {
                MessageBox.Show(this, "In dit HTML-bestand zijn geen setupwaarden gevonden.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _liveSetup = setup;
            SetupSourceText = BuildSetupSourceText(setup, Path.GetFileName(dialog.FileName));
            ReanalyzeLoadedRecording();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The live setup replaces _liveSetup only when it holds values, and no reanalysis runs here.
    /// When nothing is read, the recording starts with an empty snapshot.
    /// </summary>
    private void StartAdvisorRecording_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        try
        {
            var folder = ResolveRecordingsFolder();
            if (folder is null)
            {
                MessageBox.Show(this, "De recordings-map kon niet worden gevonden.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var setupResult = _irsdkSetupService.TryReadLiveSetup();
            var setup = setupResult.Setup ?? new SetupSnapshot();
            if (setup.HasAnyValue)
            {
                _liveSetup = setup;
                SetupSourceText = BuildSetupSourceText(setup, setupResult.Source);
            }

            // Spaces are removed from the car path for the file name, so a car path of "my car"
            // gives "mycar"; a blank path uses the word iracing. The timestamp uses local time.
            var carPart = string.IsNullOrWhiteSpace(setup.CarPath) ? "iracing" : setup.CarPath!.Replace(" ", "");
            var filename = $"SetupAdvisor_{carPart}_{DateTime.Now:yyyyMMdd_HHmmss}.sshrec";
            var path = Path.Combine(folder, filename);
            _recordingService.Start(path, setup);
            StatusText = "Recording gestart: " + path;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The path is read before StopAsync so that the file of the run being stopped can be loaded
    /// afterwards; exceptions are caught here because an async void handler cannot pass them to a
    /// caller.
    /// </summary>
    private async void StopAdvisorRecording_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        try
        {
            var currentPath = _recordingService.CurrentPath;
            await _recordingService.StopAsync();
            if (!string.IsNullOrWhiteSpace(currentPath) && File.Exists(currentPath))
            {
                LoadRecording(currentPath);
            }

            StatusText = string.IsNullOrWhiteSpace(currentPath)
                ? "Recording gestopt."
                : "Recording opgeslagen: " + currentPath;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Files ending in .ibt, in any letter case, go to the .ibt reader and every other extension to
    /// the recording reader. The window state is set before the setup is resolved, so the
    /// LoadLiveSetup fallback can already run a reanalysis of its own before the final analysis
    /// below.
    /// </summary>
    private void LoadRecording(string path)
    {
        if (!EnsureLicensed())
        {
            return;
        }

        try
        {
            var recording = string.Equals(Path.GetExtension(path), ".ibt", StringComparison.OrdinalIgnoreCase)
                ? _ibtTelemetryFileService.Load(path)
                : _recordingFileService.Load(path);

            _loadedRecording = recording;
            _loadedRecordingPath = path;
            PopulateLapSelections(recording);

            if (recording.Header.Setup.HasAnyValue)
            {
                _liveSetup = recording.Header.Setup;
                SetupSourceText = BuildSetupSourceText(_liveSetup, SelectedLanguage.Code == "en" ? "telemetry" : "telemetrie");
            }
            else
            {
                LoadLiveSetup(showMessageOnFailure: false);
            }

            // After PopulateLapSelections the choice is all laps, so the warmup filter is on; a
            // null selection also counts as all laps through the != false test.
            var analysis = _telemetryAnalysisService.Analyze(
                BuildSelectedLapRecording(),
                BuildTuningIntent(),
                applyWarmupFilter: SelectedLapSelection?.IsAllLaps != false);

            ApplyAnalysis(path, analysis);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText = T("TelemetryLoadFailed");
        }
    }

    /// <summary>
    /// Copies every result field into the bound texts and refills each collection. The event rate
    /// is formatted with one decimal in the current culture, so 2.345 becomes 2.3 or 2,3. The
    /// sector benchmark cards are appended after the driving-style cards from the analysis.
    /// </summary>
    private void ApplyAnalysis(string path, AnalysisResult result)
    {
        RecordingTitle = result.RecordingTitle;
        RecordingSubtitle = result.RecordingSubtitle;
        CorrectionEventsText = result.CorrectionEvents.ToString();
        EventRateText = SelectedLanguage.Code == "en"
            ? $"{result.EventRatePerMinute:F1} events per minute"
            : $"{result.EventRatePerMinute:F1} events per minuut";
        DominantPattern = result.DominantPattern;
        ConfidenceText = result.ConfidenceText;
        PeakSeverityText = result.PeakSeverity.ToString("F1");
        AverageSpeedText = Tf("AverageSpeedFormat", result.AverageSpeedKph);
        SummaryText = result.SummaryText;
        FullThrottleSummaryText = result.FullThrottle.SummaryText;
        TrackMapPathData = result.TrackMap.PathData;
        TrackMapStatusText = result.TrackMap.StatusText;
        StatusText = Tf("LoadedFormat", Path.GetFileName(path));

        PhaseBreakdowns.Clear();
        foreach (var item in result.PhaseBreakdown)
        {
            PhaseBreakdowns.Add(item);
        }

        AdviceCards.Clear();
        foreach (var card in result.AdviceCards)
        {
            AdviceCards.Add(card);
        }

        DrivingStyleCards.Clear();
        foreach (var card in result.DrivingStyleCards)
        {
            DrivingStyleCards.Add(card);
        }

        foreach (var card in BuildSelectedFastestLapSectorCards())
        {
            DrivingStyleCards.Add(card);
        }


        SetupAdviceCards.Clear();
        foreach (var card in result.SetupAdviceCards)
        {
            SetupAdviceCards.Add(card);
        }

        FullThrottleLaps.Clear();
        foreach (var lap in result.FullThrottle.Laps)
        {
            FullThrottleLaps.Add(lap);
        }

        // The master list is replaced and every filter is reset, so a new analysis always starts
        // with all markers visible and the first one selected.
        TrackMapMarkers.Clear();
        _allTrackMapMarkers.Clear();
        _allTrackMapMarkers.AddRange(result.TrackMap.Markers);
        _selectedPhaseLabel = null;
        _selectedMarkerGroup = null;
        _showTrackMapMarkers = true;
        RenderTrackMapMarkers();
        SelectedTrackMapMarker = TrackMapMarkers.FirstOrDefault();
    }

    /// <summary>
    /// The first entry always stands for the whole recording. Every complete lap whose duration
    /// equals the minimum gets the fastest suffix, so two laps with equal times are both marked.
    /// The finally block clears the suppress flag even when lap building throws.
    /// </summary>
    private void PopulateLapSelections(RecordingData recording)
    {
        _suppressLapSelectionAnalysis = true;
        try
        {
            LapSelections.Clear();
            LapSelections.Add(new LapSelectionItem
            {
                Label = $"Alle rondes ({recording.Duration:mm\\:ss})",
                LapCompleted = null,
                IsAllLaps = true,
                Duration = recording.Duration
            });

            var completeLaps = BuildLapSelections(recording);
            var fastestDuration = completeLaps.Count == 0
                ? TimeSpan.Zero
                : completeLaps.Min(item => item.Duration);

            foreach (var lap in completeLaps)
            {
                var isFastest = fastestDuration > TimeSpan.Zero
                    && lap.Duration == fastestDuration;
                LapSelections.Add(new LapSelectionItem
                {
                    Label = isFastest ? lap.Label + " - snelste" : lap.Label,
                    LapCompleted = lap.LapCompleted,
                    IsAllLaps = false,
                    Duration = lap.Duration
                });
            }

            SelectedLapSelection = LapSelections.FirstOrDefault();
        }
        finally
        {
            _suppressLapSelectionAnalysis = false;
        }
    }

    /// <summary>
    /// Only samples with a lap number of zero or more and a lap fraction between 0 and 1 are
    /// grouped per lap. A lap needs at least max(30, rate × 10) samples, so at 60 Hz it needs 600,
    /// and it must pass IsCompleteLap and last at least 20 seconds. Labels are one-based, so lap
    /// number 3 becomes "Ronde 4 - 01:32.415".
    /// </summary>
    private static List<LapSelectionItem> BuildLapSelections(RecordingData recording)
    {
        return recording.Samples
            .Where(sample => sample.LapCompleted >= 0 && sample.LapDistPct is >= 0f and <= 1f)
            .GroupBy(sample => sample.LapCompleted)
            .Select(group =>
            {
                var orderedSamples = group.OrderBy(sample => sample.ElapsedMicros).ToList();
                if (orderedSamples.Count < Math.Max(30, recording.Header.SampleRateHz * 10))
                {
                    return null;
                }

                var minPct = orderedSamples.Min(sample => sample.LapDistPct);
                var maxPct = orderedSamples.Max(sample => sample.LapDistPct);
                if (!IsCompleteLap(recording, group.Key, orderedSamples, minPct, maxPct))
                {
                    return null;
                }

                var duration = TimeSpan.FromMicroseconds(Math.Max(
                    0,
                    (long)(orderedSamples[^1].ElapsedMicros - orderedSamples[0].ElapsedMicros)));
                if (duration < TimeSpan.FromSeconds(20))
                {
                    return null;
                }

                return new LapSelectionItem
                {
                    Label = $"Ronde {group.Key + 1} - {duration:mm\\:ss\\.fff}",
                    LapCompleted = group.Key,
                    IsAllLaps = false,
                    Duration = duration
                };
            })
            .Where(item => item is not null)
            .Cast<LapSelectionItem>()
            .OrderBy(item => item.LapCompleted)
            .ToList();
    }

    /// <summary>
    /// Besides covering the 2% to 98% span, a lap needs some sample after its last sample that has
    /// a higher lap number, so the lap still running when the recording ends is never offered.
    /// </summary>
    private static bool IsCompleteLap(
        RecordingData recording,
        int lapCompleted,
        IReadOnlyList<TelemetrySample> samples,
        double minPct,
        double maxPct)
    {
        if (minPct > CompleteLapStartMaximum || maxPct < CompleteLapFinishMinimum)
        {
            return false;
        }

        var lastLapSampleMicros = samples[^1].ElapsedMicros;
        return recording.Samples.Any(sample =>
            sample.ElapsedMicros > lastLapSampleMicros
            && sample.LapCompleted > lapCompleted);
    }

    /// <summary>
    /// Throws only when nothing is loaded; every caller sets or checks _loadedRecording first. For
    /// a single lap, it builds a new recording that shares the original header and holds only that
    /// lap's samples in time order. It falls back to the full recording when fewer than two samples
    /// match.
    /// </summary>
    private RecordingData BuildSelectedLapRecording()
    {
        if (_loadedRecording is null)
        {
            throw new InvalidOperationException("Geen telemetry geladen.");
        }

        if (SelectedLapSelection is null || SelectedLapSelection.IsAllLaps || SelectedLapSelection.LapCompleted is null)
        {
            return _loadedRecording;
        }

        var selectedSamples = _loadedRecording.Samples
            .Where(sample => sample.LapCompleted == SelectedLapSelection.LapCompleted.Value
                && sample.LapDistPct is >= 0f and <= 1f)
            .OrderBy(sample => sample.ElapsedMicros)
            .ToList();
        if (selectedSamples.Count < 2)
        {
            return _loadedRecording;
        }

        var duration = TimeSpan.FromMicroseconds(Math.Max(
            0,
            (long)(selectedSamples[^1].ElapsedMicros - selectedSamples[0].ElapsedMicros)));
        return new RecordingData
        {
            Header = _loadedRecording.Header,
            Samples = selectedSamples,
            Duration = duration,
            SourcePath = _loadedRecording.SourcePath
        };
    }

    /// <summary>
    /// Sector cards appear only when a single lap is selected, at least two complete laps exist and
    /// the selected lap has the fastest duration. The lap is cut into three equal thirds and each
    /// is compared with the best time for that third over all laps. Losses under 0.08 s are
    /// dropped, and at most two cards are kept, the largest loss first.
    /// </summary>
    private IReadOnlyList<AdviceCard> BuildSelectedFastestLapSectorCards()
    {
        if (_loadedRecording is null
            || SelectedLapSelection is null
            || SelectedLapSelection.IsAllLaps
            || SelectedLapSelection.LapCompleted is null)
        {
            return Array.Empty<AdviceCard>();
        }

        // Complete laps are rebuilt here rather than taken from LapSelections, whose labels carry
        // the fastest suffix.
        var lapSelections = BuildLapSelections(_loadedRecording);
        if (lapSelections.Count < 2)
        {
            return Array.Empty<AdviceCard>();
        }

        var fastestDuration = lapSelections.Min(item => item.Duration);
        if (SelectedLapSelection.Duration != fastestDuration)
        {
            return Array.Empty<AdviceCard>();
        }

        var laps = lapSelections
            .Select(lap => new LapSamples(
                lap.LapCompleted!.Value,
                lap.Duration,
                _loadedRecording.Samples
                    .Where(sample => sample.LapCompleted == lap.LapCompleted.Value
                        && sample.LapDistPct is >= 0f and <= 1f)
                    .OrderBy(sample => sample.ElapsedMicros)
                    .ToList()))
            .Where(lap => lap.Samples.Count >= 2)
            .ToList();

        var selected = laps.FirstOrDefault(lap => lap.LapCompleted == SelectedLapSelection.LapCompleted.Value);

        if (selected is null)
        {
            return Array.Empty<AdviceCard>();
        }

        var cards = new List<AdviceCard>();
        var sectorBoundaries = new[] { 0d, 1 / 3d, 2 / 3d, 1d };
        for (var i = 0; i < sectorBoundaries.Length - 1; i++)
        {
            var start = sectorBoundaries[i];
            var end = sectorBoundaries[i + 1];
            var comparison = BuildSectorComparison(selected, laps, i + 1, start, end);
            if (comparison is null || comparison.LossSeconds < 0.08)
            {
                continue;
            }

            cards.Add(new AdviceCard
            {
                Priority = T("SectorAdvicePriority"),
                Title = Tf("SectorAdviceTitleFormat", comparison.SectorNumber, comparison.LossSeconds),
                Summary = Tf("SectorAdviceSummaryFormat",
                    comparison.SectorNumber,
                    comparison.LossSeconds,
                    comparison.BestLapNumber),
                Why = BuildSectorDrivingHint(comparison),
                Confidence = comparison.LossSeconds >= 0.20
                    ? SelectedLanguage.Code == "en" ? "High" : "Hoog"
                    : T("SectorAdviceConfidence"),
                MapMarkerGroup = $"sector-benchmark-{comparison.SectorNumber}",
                MapLapPercents = [(start + end) * 50d]
            });
        }

        return cards
            .OrderByDescending(card => ExtractSectorLoss(card.Summary))
            .Take(2)
            .ToList();
    }

    /// <summary>
    /// The best candidate is taken over all laps, the selected one included, so null means the
    /// selected lap is already quickest in this sector. With a selected 31.40 s against a best
    /// 31.12 s, the loss is 0.28 s.
    /// </summary>
    private static SectorComparison? BuildSectorComparison(
        LapSamples selectedLap,
        IReadOnlyList<LapSamples> laps,
        int sectorNumber,
        double start,
        double end)
    {
        var selected = BuildSectorMetrics(selectedLap, sectorNumber, start, end);
        if (selected is null)
        {
            return null;
        }

        var candidates = laps
            .Select(lap => BuildSectorMetrics(lap, sectorNumber, start, end))
            .Where(metric => metric is not null)
            .Cast<SectorMetrics>()
            .ToList();

        var best = candidates.OrderBy(metric => metric.Duration.TotalSeconds).FirstOrDefault();
        if (best is null || best.LapCompleted == selected.LapCompleted)
        {
            return null;
        }

        var loss = selected.Duration.TotalSeconds - best.Duration.TotalSeconds;
        return loss <= 0 ? null : new SectorComparison(sectorNumber, selected, best, loss);
    }

    /// <summary>
    /// Sector time comes from interpolated times at both boundaries. The slowest sample marks the
    /// apex, the exit speed is the average over the last 22% of the sector, brake start is the
    /// first sample with brake above 0.08, and full throttle is the first sample from the apex on
    /// with throttle at 0.90 or more. For sector 1 (0 to 1/3) the exit window starts at 0.26.
    /// Speeds are multiplied by 3.6 for the km/h fields.
    /// </summary>
    private static SectorMetrics? BuildSectorMetrics(LapSamples lap, int sectorNumber, double start, double end)
    {
        var startSeconds = TimeAtLapPercent(lap.Samples, start);
        var endSeconds = TimeAtLapPercent(lap.Samples, end);
        if (startSeconds is null || endSeconds is null || endSeconds.Value <= startSeconds.Value)
        {
            return null;
        }

        var samples = lap.Samples.Where(sample => sample.LapDistPct >= start && sample.LapDistPct <= end).ToList();
        if (samples.Count < 3)
        {
            return null;
        }

        var minSpeed = samples.OrderBy(sample => sample.Speed).First();
        var exitStart = start + ((end - start) * 0.78d);
        // When no sample lies in the exit window, the last sector sample is used so the average
        // never runs on an empty set.
        var exitSamples = samples.Where(sample => sample.LapDistPct >= exitStart).DefaultIfEmpty(samples[^1]);
        var brakeStart = samples.Where(sample => sample.Brake > 0.08f).Select(sample => (double?)(sample.LapDistPct * 100d)).FirstOrDefault();
        var fullThrottleStart = samples
            .Where(sample => sample.LapDistPct >= minSpeed.LapDistPct && sample.Throttle >= 0.90f)
            .Select(sample => (double?)(sample.LapDistPct * 100d))
            .FirstOrDefault();

        return new SectorMetrics(
            lap.LapCompleted,
            sectorNumber,
            TimeSpan.FromSeconds(endSeconds.Value - startSeconds.Value),
            brakeStart,
            fullThrottleStart,
            minSpeed.LapDistPct * 100d,
            minSpeed.Speed * 3.6d,
            exitSamples.Average(sample => sample.Speed * 3.6d),
            minSpeed.LatitudeDegrees,
            minSpeed.LongitudeDegrees);
    }

    /// <summary>
    /// Returns seconds since the lap's first sample by linear interpolation between the two samples
    /// that enclose the fraction. With the first sample at 0 µs, 0.32 at 30,000,000 µs and 0.34 at
    /// 30,200,000 µs, the fraction 1/3 gives a factor of about 0.667 and about 30.133 s. Fractions
    /// before the first sample give 0, and past the last give the whole lap span. It is null for an
    /// empty list or when no pair encloses the fraction.
    /// </summary>
    private static double? TimeAtLapPercent(IReadOnlyList<TelemetrySample> samples, double lapPercent)
    {
        if (samples.Count == 0)
        {
            return null;
        }

        if (lapPercent <= samples[0].LapDistPct)
        {
            return 0d;
        }

        if (lapPercent >= samples[^1].LapDistPct)
        {
            return Math.Max(0d, (long)(samples[^1].ElapsedMicros - samples[0].ElapsedMicros) / 1_000_000d);
        }

        for (var i = 1; i < samples.Count; i++)
        {
            var previous = samples[i - 1];
            var current = samples[i];
            if (previous.LapDistPct > lapPercent || current.LapDistPct < lapPercent)
            {
                continue;
            }

            var range = current.LapDistPct - previous.LapDistPct;
            // Two samples at the same fraction would divide by zero, so the earlier sample's time
            // is used instead.
            var factor = range <= 0 ? 0 : (lapPercent - previous.LapDistPct) / range;
            var micros = previous.ElapsedMicros + (((double)current.ElapsedMicros - previous.ElapsedMicros) * factor);
            return Math.Max(0d, (micros - samples[0].ElapsedMicros) / 1_000_000d);
        }

        return null;
    }

    /// <summary>
    /// Collects one note per clear difference: brake or throttle points that differ by at least
    /// 0.25% of a lap, minimum or exit speed that differ by 2 km/h, and an apex at least 2.5 m
    /// apart when the best lap also exits 1 km/h faster. A positive brake delta means the best lap
    /// brakes at an earlier lap fraction; selected 45.6% against best 45.1% reports 0.5% earlier. A
    /// generic hint is used when no note applies.
    /// </summary>
    private string BuildSectorDrivingHint(SectorComparison comparison)
    {
        var notes = new List<string>();
        var selected = comparison.Selected;
        var best = comparison.Best;

        if (selected.BrakeStartPercent is not null && best.BrakeStartPercent is not null)
        {
            var brakeDeltaPercent = selected.BrakeStartPercent.Value - best.BrakeStartPercent.Value;
            if (Math.Abs(brakeDeltaPercent) >= 0.25d)
            {
                var direction = SelectedLanguage.Code == "en"
                    ? brakeDeltaPercent > 0 ? "earlier" : "later"
                    : brakeDeltaPercent > 0 ? "eerder" : "later";
                notes.Add(SelectedLanguage.Code == "en"
                    ? $"In lap {comparison.BestLapNumber} you start braking {Math.Abs(brakeDeltaPercent):F1}% of a lap {direction} in this sector."
                    : $"In ronde {comparison.BestLapNumber} begin je {Math.Abs(brakeDeltaPercent):F1}% lap {direction} met remmen in deze sector.");
            }
        }

        var speedDelta = best.MinimumSpeedKph - selected.MinimumSpeedKph;
        if (Math.Abs(speedDelta) >= 2.0)
        {
            var direction = SelectedLanguage.Code == "en"
                ? speedDelta > 0 ? "higher" : "lower"
                : speedDelta > 0 ? "hoger" : "lager";
            notes.Add(SelectedLanguage.Code == "en"
                ? $"Minimum speed there is {Math.Abs(speedDelta):F0} km/h {direction} ({selected.MinimumSpeedKph:F0} -> {best.MinimumSpeedKph:F0} km/h)."
                : $"De minimumsnelheid is daar {Math.Abs(speedDelta):F0} km/h {direction} ({selected.MinimumSpeedKph:F0} -> {best.MinimumSpeedKph:F0} km/h).");
        }

        var exitDelta = best.ExitSpeedKph - selected.ExitSpeedKph;
        if (Math.Abs(exitDelta) >= 2.0)
        {
            var direction = SelectedLanguage.Code == "en"
                ? exitDelta > 0 ? "more" : "less"
                : exitDelta > 0 ? "meer" : "minder";
            notes.Add(SelectedLanguage.Code == "en"
                ? $"At the end of the sector, lap {comparison.BestLapNumber} carries {Math.Abs(exitDelta):F0} km/h {direction} average exit speed."
                : $"Aan het einde van de sector neem je in ronde {comparison.BestLapNumber} gemiddeld {Math.Abs(exitDelta):F0} km/h {direction} exitsnelheid mee.");
        }

        if (selected.FullThrottleStartPercent is not null && best.FullThrottleStartPercent is not null)
        {
            var fullThrottleDelta = selected.FullThrottleStartPercent.Value - best.FullThrottleStartPercent.Value;
            if (Math.Abs(fullThrottleDelta) >= 0.25d)
            {
                var direction = SelectedLanguage.Code == "en"
                    ? fullThrottleDelta > 0 ? "earlier" : "later"
                    : fullThrottleDelta > 0 ? "eerder" : "later";
                notes.Add(SelectedLanguage.Code == "en"
                    ? $"Full throttle returns {Math.Abs(fullThrottleDelta):F1}% of a lap {direction} in the better sector."
                    : $"Vol gas komt in de betere sector {Math.Abs(fullThrottleDelta):F1}% lap {direction} terug.");
            }
        }

        if (HasValidGps(selected) && HasValidGps(best))
        {
            var apexDistanceMeters = DistanceMeters(selected.ApexLatitude, selected.ApexLongitude, best.ApexLatitude, best.ApexLongitude);
            if (apexDistanceMeters >= 2.5d && best.ExitSpeedKph >= selected.ExitSpeedKph + 1.0)
            {
                notes.Add(SelectedLanguage.Code == "en"
                    ? $"The line around the slowest point differs by about {apexDistanceMeters:F0} meters and gives a better exit; compare that line on the track map or in replay."
                    : $"De lijn rond het langzaamste punt wijkt ongeveer {apexDistanceMeters:F0} meter af en levert betere exit op; vergelijk die lijn op de trackmap of in replay.");
            }
        }

        if (notes.Count == 0)
        {
            notes.Add(SelectedLanguage.Code == "en"
                ? $"Compare sector {comparison.SectorNumber} from lap {SelectedLapNumber(selected)} with lap {comparison.BestLapNumber}: the time loss is probably in line choice, brake release, or throttle pickup, not in total lap pace."
                : $"Vergelijk sector {comparison.SectorNumber} van ronde {SelectedLapNumber(selected)} met ronde {comparison.BestLapNumber}: het tijdverlies zit waarschijnlijk in lijnkeuze, rem-loslaatmoment of throttle pickup, niet in totale rondetijd.");
        }

        return string.Join(" ", notes);
    }

    /// <summary>
    /// Coordinates within 0.0001 degrees of zero on either axis are treated as missing GPS, so no
    /// line comparison is made.
    /// </summary>
    private static bool HasValidGps(SectorMetrics metrics)
    {
        return Math.Abs(metrics.ApexLatitude) > 0.0001
            && Math.Abs(metrics.ApexLongitude) > 0.0001;
    }

    /// <summary>
    /// Haversine distance on a sphere of 6,371 km; a latitude difference of 0.0001 degrees gives
    /// about 11.1 m.
    /// </summary>
    private static double DistanceMeters(double lat1, double lon1, double lat2, double lon2)
    {
        const double earthRadiusMeters = 6371000d;
        var dLat = DegreesToRadians(lat2 - lat1);
        var dLon = DegreesToRadians(lon2 - lon1);
        var lat1Rad = DegreesToRadians(lat1);
        var lat2Rad = DegreesToRadians(lat2);
        var a = Math.Sin(dLat / 2d) * Math.Sin(dLat / 2d)
            + Math.Cos(lat1Rad) * Math.Cos(lat2Rad) * Math.Sin(dLon / 2d) * Math.Sin(dLon / 2d);
        return earthRadiusMeters * 2d * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1d - a));
    }

    private static double DegreesToRadians(double degrees)
    {
        return degrees * Math.PI / 180d;
    }

    /// <summary>
    /// Sorts sector cards by reading the loss back out of their summary: it takes the text after
    /// the marker up to the next 's' and parses it in invariant culture, so "verlies je 0.23s"
    /// gives 0.23. Without the marker or with unparsable text it returns 0, and such cards then
    /// keep their sector order in the stable sort.
    /// </summary>
    private static double ExtractSectorLoss(string summary)
    {
        var marker = "verlies je ";
        var markerIndex = summary.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return 0;
        }

        markerIndex += marker.Length;
        var secondsIndex = summary.IndexOf('s', markerIndex);
        if (secondsIndex < 0)
        {
            return 0;
        }

        return double.TryParse(
            summary[markerIndex..secondsIndex],
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var seconds)
            ? seconds
            : 0;
    }

    /// <summary>
    /// Lap numbers are zero-based in the samples and shown one-based.
    /// </summary>
    private static int SelectedLapNumber(SectorMetrics metrics)
    {
        return metrics.LapCompleted + 1;
    }

    /// <summary>
    /// Clears all filters so that every marker is shown at full opacity, with the clicked one
    /// outlined.
    /// </summary>
    private void TrackMapMarker_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: TrackMapMarker marker })
        {
            _selectedPhaseLabel = null;
            _selectedMarkerGroup = null;
            _showTrackMapMarkers = true;
            SelectedTrackMapMarker = marker;
            RenderTrackMapMarkers(marker.Label);
        }
    }

    /// <summary>
    /// Dims every marker outside the clicked phase and highlights the most severe marker inside it.
    /// The selection prefers the rendered copy with the same label and falls back to the master
    /// instance when no copy matches.
    /// </summary>
    private void PhaseBreakdown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: PhaseBreakdown phase })
        {
            return;
        }

        _selectedPhaseLabel = phase.Label;
        _selectedMarkerGroup = null;
        _showTrackMapMarkers = true;
        var marker = _allTrackMapMarkers
            .Where(item => string.Equals(item.PhaseLabel, phase.Label, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Severity)
            .FirstOrDefault();
        RenderTrackMapMarkers(marker?.Label);
        if (marker is not null)
        {
            SelectedTrackMapMarker = TrackMapMarkers.FirstOrDefault(item => item.Label == marker.Label) ?? marker;
        }
    }

    /// <summary>
    /// Keeps the current selection's label so that its outline survives, and selects the first
    /// marker only when none was selected.
    /// </summary>
    private void ClearPhaseFilter_Click(object sender, RoutedEventArgs e)
    {
        _selectedPhaseLabel = null;
        _selectedMarkerGroup = null;
        _showTrackMapMarkers = true;
        RenderTrackMapMarkers(SelectedTrackMapMarker?.Label);
        if (SelectedTrackMapMarker is null)
        {
            SelectedTrackMapMarker = TrackMapMarkers.FirstOrDefault();
        }
    }

    /// <summary>
    /// Only the displayed copies are cleared; the master list stays, so any later marker, phase or
    /// card click shows the markers again.
    /// </summary>
    private void HideTrackMapMarkers_Click(object sender, RoutedEventArgs e)
    {
        _showTrackMapMarkers = false;
        _selectedPhaseLabel = null;
        _selectedMarkerGroup = null;
        TrackMapMarkers.Clear();
    }

    /// <summary>
    /// Cards without a marker group do nothing. Otherwise the first marker of that group, compared
    /// without regard to case, is highlighted and the other groups are dimmed.
    /// </summary>
    private void AdviceCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: AdviceCard card }
            || string.IsNullOrWhiteSpace(card.MapMarkerGroup))
        {
            return;
        }

        _selectedPhaseLabel = null;
        _selectedMarkerGroup = card.MapMarkerGroup;
        _showTrackMapMarkers = true;
        var marker = _allTrackMapMarkers
            .FirstOrDefault(item => string.Equals(item.MarkerGroup, card.MapMarkerGroup, StringComparison.OrdinalIgnoreCase));
        RenderTrackMapMarkers(marker?.Label);
        if (marker is not null)
        {
            SelectedTrackMapMarker = TrackMapMarkers.FirstOrDefault(item => item.Label == marker.Label) ?? marker;
        }
    }

    /// <summary>
    /// Every master marker is always rendered; filters only change opacity through CloneMarker,
    /// they never remove markers. The highlight matches by label, so markers sharing a label are
    /// all outlined.
    /// </summary>
    private void RenderTrackMapMarkers(string? selectedMarkerLabel = null)
    {
        TrackMapMarkers.Clear();
        if (!_showTrackMapMarkers)
        {
            return;
        }

        foreach (var marker in _allTrackMapMarkers)
        {
            var phaseMatch = string.IsNullOrWhiteSpace(_selectedPhaseLabel)
                || string.Equals(marker.PhaseLabel, _selectedPhaseLabel, StringComparison.OrdinalIgnoreCase);
            var groupMatch = string.IsNullOrWhiteSpace(_selectedMarkerGroup)
                || string.Equals(marker.MarkerGroup, _selectedMarkerGroup, StringComparison.OrdinalIgnoreCase);
            var markerSelected = !string.IsNullOrWhiteSpace(selectedMarkerLabel)
                && marker.Label == selectedMarkerLabel;

            TrackMapMarkers.Add(CloneMarker(marker, phaseMatch && groupMatch, markerSelected));
        }
    }

    /// <summary>
    /// Returns a new marker each time so that the highlight outline and dimming never touch the
    /// master list; filtered-out markers get 0.22 opacity.
    /// </summary>
    private static TrackMapMarker CloneMarker(TrackMapMarker marker, bool phaseMatch, bool markerSelected)
    {
        return new TrackMapMarker
        {
            X = marker.X,
            Y = marker.Y,
            Label = marker.Label,
            Detail = marker.Detail,
            PhaseLabel = marker.PhaseLabel,
            MarkerKind = marker.MarkerKind,
            MarkerGroup = marker.MarkerGroup,
            Shape = marker.Shape,
            Severity = marker.Severity,
            Fill = marker.Fill,
            Stroke = markerSelected ? "#FDE68A" : "#07111F",
            StrokeThickness = markerSelected ? 3 : 2,
            Opacity = phaseMatch ? 1 : 0.22,
            AdviceTitle = marker.AdviceTitle,
            AdviceSummary = marker.AdviceSummary,
            AdviceWhy = marker.AdviceWhy,
            AdviceConfidence = marker.AdviceConfidence
        };
    }

    /// <summary>
    /// The warmup filter applies only when the whole recording is analyzed, not a single lap.
    /// </summary>
    private void ReanalyzeLoadedRecording()
    {
        if (!IsLicensed || _loadedRecording is null || _loadedRecordingPath is null)
        {
            return;
        }

        var analysis = _telemetryAnalysisService.Analyze(
            BuildSelectedLapRecording(),
            BuildTuningIntent(),
            applyWarmupFilter: SelectedLapSelection?.IsAllLaps != false);
        ApplyAnalysis(_loadedRecordingPath, analysis);
    }

    /// <summary>
    /// On failure, the service error, or a default message when it gives none, becomes the setup
    /// source text and the previous setup is kept. On success the new setup is used and the loaded
    /// recording is reanalyzed.
    /// </summary>
    private void LoadLiveSetup(bool showMessageOnFailure)
    {
        var result = _irsdkSetupService.TryReadLiveSetup();
        if (!result.Success || result.Setup is null)
        {
            SetupSourceText = result.Error ?? (SelectedLanguage.Code == "en"
                ? "Live setup could not be read."
                : "Live setup kon niet worden gelezen.");
            if (showMessageOnFailure)
            {
                MessageBox.Show(this, SetupSourceText, "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return;
        }

        _liveSetup = result.Setup;
        SetupSourceText = BuildSetupSourceText(result.Setup, result.Source);
        ReanalyzeLoadedRecording();
    }

    private async void CheckLicense_Click(object sender, RoutedEventArgs e)
    {
        await CheckLicenseInternalAsync(startupCheck: false);
    }

    /// <summary>
    /// The link page needs a user ID above zero; the driver name is passed along as entered.
    /// </summary>
    private void LinkTwitch_Click(object sender, RoutedEventArgs e)
    {
        if (IsStoreBuild)
        {
            MessageBox.Show(this,
                SelectedLanguage.Code == "en"
                    ? "This Store version uses your Microsoft Store purchase as its license."
                    : "Deze Store-versie gebruikt je Microsoft Store aankoop als licentie.",
                T("License"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            if (LicenseIracingUserId <= 0)
            {
                MessageBox.Show(this,
                    SelectedLanguage.Code == "en"
                        ? "Enter your iRacing User ID first, then click Link Twitch."
                        : "Vul eerst je iRacing User ID in en klik daarna op Link Twitch.",
                    T("License"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var url = _accessService.BuildLinkUrl(ApiBaseUrl, LicenseIracingUserId, LicenseDriverName);
            _accessService.OpenBrowser(url);
            StatusText = SelectedLanguage.Code == "en" ? "Twitch link page opened." : "Twitch linkpagina geopend.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OpenTwitchChannel_Click(object sender, RoutedEventArgs e)
    {
        if (IsStoreBuild)
        {
            return;
        }

        _accessService.OpenBrowser(SetupAdvisorAccessService.TwitchChannelUrl);
        StatusText = SelectedLanguage.Code == "en" ? "Twitch channel opened." : "Twitch kanaal geopend.";
    }

    private void OpenDonate_Click(object sender, RoutedEventArgs e)
    {
        _accessService.OpenBrowser("https://www.paypal.com/donate/?hosted_button_id=YOUR_PAYPAL_BUTTON_ID");
        StatusText = SelectedLanguage.Code == "en" ? "Donation page opened." : "Donatiepagina geopend.";
    }

    /// <summary>
    /// The endpoint is resolved relative to the normalized API base. A reanalysis runs after any
    /// successful sync, changed or not, so that car data loaded at startup reaches an analysis.
    /// </summary>
    private async Task SyncCarSetupDatabaseInternalAsync()
    {
        try
        {
            var endpoint = new Uri(
                NormalizeApiEndpointBase(ApiBaseUrl),
                "setupadvisor/car-setup-semantics");
            var changed = await CarSetupSemanticsService.Current.SyncFromUrlAsync(endpoint, CancellationToken.None);
            if (changed)
            {
                StatusText = SelectedLanguage.Code == "en"
                    ? "Car database updated from the VPS."
                    : "Auto database bijgewerkt vanaf de VPS.";
            }

            ReanalyzeLoadedRecording();
        }
        catch
        {
            // The installed database remains usable if the VPS is unavailable.
        }
    }

    /// <summary>
    /// The trailing slash matters because relative URIs replace the last path segment of a base
    /// without one. A blank or invalid base falls back to the default; a base with no path gets
    /// /api/ after its host, and a base ending in /v2 becomes /v2/ so the endpoint is appended
    /// beneath it.
    /// </summary>
    private static Uri NormalizeApiEndpointBase(string? apiBaseUrl)
    {
        var baseUrl = string.IsNullOrWhiteSpace(apiBaseUrl) ? DefaultApiBaseUrl : apiBaseUrl.Trim();
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
        {
            baseUrl = DefaultApiBaseUrl;
            baseUri = new Uri(DefaultApiBaseUrl, UriKind.Absolute);
        }

        if (string.IsNullOrWhiteSpace(baseUri.AbsolutePath.Trim('/')))
        {
            return new Uri(new Uri(baseUri.GetLeftPart(UriPartial.Authority)), "/api/");
        }

        return new Uri(baseUrl.EndsWith("/", StringComparison.Ordinal) ? baseUrl : baseUrl + "/", UriKind.Absolute);
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesInternalAsync(showNoUpdateMessage: true, promptToInstall: false);
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        await InstallUpdateAsync();
    }

    /// <summary>
    /// The team path saves the state first, so an entered user ID and name persist even when the
    /// check fails. Any exception turns the license off and shows the exception text as the license
    /// message.
    /// </summary>
    private async Task CheckLicenseInternalAsync(bool startupCheck)
    {
        try
        {
            if (IsStoreBuild)
            {
                LicenseStatusSummary = startupCheck ? T("StoreLicenseChecking") : T("LicenseChecking");
                LicenseMessage = T("StorePurchaseChecking");
                var storeStatus = await _storeLicenseService.CheckAsync(SelectedLanguage.Code, CancellationToken.None);
                IsLicensed = storeStatus.Allowed;
                LicenseStatusSummary = storeStatus.Summary;
                LicenseMessage = storeStatus.Message;
                _licenseLinkUrl = string.Empty;
                StatusText = storeStatus.Allowed ? T("StoreLicenseActive") : storeStatus.Summary;
                return;
            }

            SaveState();
            LicenseStatusSummary = startupCheck ? T("SavedLicenseChecking") : T("LicenseChecking");
            LicenseMessage = T("TeamLicenseChecking");

            var response = await _accessService.AuthorizeAsync(ApiBaseUrl, LicenseIracingUserId, LicenseDriverName, CurrentVersion(), CancellationToken.None);

            IsLicensed = response.Allowed;
            LicenseStatusSummary = response.Allowed ? T("LicenseActive") : response.Reason;
            LicenseMessage = BuildLicenseMessage(response);
            _licenseLinkUrl = response.LinkUrl ?? string.Empty;
            StatusText = response.Allowed ? T("LicenseActiveSentence") : Tf("NoActiveLicenseFormat", response.Reason);
        }
        catch (Exception ex)
        {
            IsLicensed = false;
            LicenseStatusSummary = T("CheckFailed");
            LicenseMessage = ex.Message;
            _licenseLinkUrl = string.Empty;
            StatusText = startupCheck ? T("AutoLicenseCheckFailed") : T("LicenseCheckFailed");
        }
    }

    /// <summary>
    /// A null release means the feed reports no newer version. showNoUpdateMessage only picks a
    /// longer text, and promptToInstall, used at startup, asks whether to install right away. Any
    /// failure clears the pending release.
    /// </summary>
    private async Task CheckForUpdatesInternalAsync(bool showNoUpdateMessage, bool promptToInstall)
    {
        if (IsStoreBuild)
        {
            _pendingUpdate = null;
            AvailableUpdateVersion = "-";
            UpdateStatusSummary = T("StoreUpdates");
            UpdateMessage = T("StoreUpdatesBody");
            if (showNoUpdateMessage)
            {
                MessageBox.Show(this, UpdateMessage, "SetupAdvisor update", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return;
        }

        try
        {
            UpdateStatusSummary = T("CheckingUpdateFeed");
            UpdateMessage = T("FetchingManifest");

            _pendingUpdate = await _appUpdateService.GetAvailableUpdateAsync(
                ApiBaseUrl,
                CurrentVersion(),
                CancellationToken.None);

            if (_pendingUpdate is null)
            {
                AvailableUpdateVersion = "-";
                UpdateStatusSummary = T("UpToDate");
                UpdateMessage = showNoUpdateMessage
                    ? Tf("NoNewBuildFormat", CurrentVersion())
                    : Tf("CurrentVersionFormat", CurrentVersion());
                return;
            }

            AvailableUpdateVersion = _pendingUpdate.Version;
            UpdateStatusSummary = T("UpdateAvailable");
            UpdateMessage = UpdateReadyMessage(_pendingUpdate);

            if (promptToInstall)
            {
                var result = MessageBox.Show(
                    this,
                    "Versie " + _pendingUpdate.Version + " is beschikbaar.\n\nNu installeren?",
                    "SetupAdvisor update",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    await InstallUpdateAsync();
                }
            }
        }
        catch (Exception ex)
        {
            _pendingUpdate = null;
            AvailableUpdateVersion = "-";
            UpdateStatusSummary = T("UpdateCheckFailed");
            UpdateMessage = ex.Message;
        }
    }

    /// <summary>
    /// Release notes are shown when present; otherwise a formatted text with the version.
    /// </summary>
    private string UpdateReadyMessage(AppUpdateRelease update) =>
        string.IsNullOrWhiteSpace(update.Notes) ? Tf("UpdateReadyFormat", update.Version) : update.Notes;

    /// <summary>
    /// Without a pending release it checks first and stops if still none is found. Once the
    /// download is prepared, Environment.Exit ends the process with code 0, so nothing after it
    /// runs; a failed download keeps the window open with the error text.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (IsStoreBuild)
        {
            UpdateStatusSummary = T("StoreUpdates");
            UpdateMessage = T("StoreUpdatesInstallBody");
            MessageBox.Show(this, UpdateMessage, "SetupAdvisor update", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_pendingUpdate is null)
        {
            await CheckForUpdatesInternalAsync(showNoUpdateMessage: true, promptToInstall: false);
            if (_pendingUpdate is null)
            {
                return;
            }
        }

        try
        {
            UpdateStatusSummary = T("DownloadingUpdate");
            UpdateMessage = Tf("PreparingUpdateFormat", _pendingUpdate.Version);

            await _appUpdateService.DownloadAndPrepareUpdateAsync(_pendingUpdate, CancellationToken.None);
            UpdateStatusSummary = T("UpdateStarted");
            UpdateMessage = Tf("InstallingUpdateFormat", _pendingUpdate.Version);
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            UpdateStatusSummary = T("InstallFailed");
            UpdateMessage = ex.Message;
        }
    }

    /// <summary>
    /// Shows the license notice and returns false; every loading and analysis handler returns at
    /// once on false.
    /// </summary>
    private bool EnsureLicensed()
    {
        if (IsLicensed)
        {
            return true;
        }

        var message = IsStoreBuild ? T("StoreLicenseRequired") : T("TeamLicenseRequired");

        MessageBox.Show(this, message, T("License"), MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Writes the backing fields directly rather than through the setters, which would call
    /// SaveState and reanalyze during construction; the changes are then raised by hand. An unknown
    /// language code falls back to Dutch.
    /// </summary>
    private void LoadState()
    {
        var state = _stateService.Load();
        _apiBaseUrl = string.IsNullOrWhiteSpace(state.ApiBaseUrl) ? DefaultApiBaseUrl : state.ApiBaseUrl;
        _licenseIracingUserId = state.LicenseIracingUserId;
        _licenseDriverName = state.LicenseDriverName;
        var languageCode = LocalizationService.NormalizeLanguageCode(state.LanguageCode);
        _localization.SetLanguage(languageCode);
        _selectedLanguage = LanguageOptions.FirstOrDefault(item => item.Code == languageCode) ?? LanguageOption.Dutch;
        RefreshSetupSymptomsText();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApiBaseUrl)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LicenseIracingUserId)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LicenseDriverName)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedLanguage)));
    }

    /// <summary>
    /// All four settings are written together on each save, so a change to one setting saves the
    /// current values of the others too.
    /// </summary>
    private void SaveState()
    {
        _stateService.Save(new SetupAdvisorAppState
        {
            ApiBaseUrl = ApiBaseUrl,
            LicenseIracingUserId = LicenseIracingUserId,
            LicenseDriverName = LicenseDriverName,
            LanguageCode = SelectedLanguage.Code
        });
    }

    /// <summary>
    /// A message from the server takes priority; then a refusal text, then an expiry time shown in
    /// local time, and otherwise the trial text.
    /// </summary>
    private string BuildLicenseMessage(SetupAdvisorAccessResponse response)
    {
        if (!string.IsNullOrWhiteSpace(response.Message))
        {
            return response.Message;
        }

        if (!response.Allowed)
        {
            return T("NoActiveLicenseFound");
        }

        if (response.LicenseExpiresAt is { } expiresAt)
        {
            return Tf("LicenseActiveUntilFormat", expiresAt.LocalDateTime);
        }

        return T("TwitchTrialActive");
    }

    /// <summary>
    /// Builds a Dutch card comparing two runs. A negative lap delta means the newer run is faster;
    /// 1:45.300 before and 1:45.120 after give -0.18, shown as 0.18 s faster. Deltas within 0.05 s,
    /// 0.4 corrections per minute or 1 km/h count as equal.
    /// </summary>
    private static AdviceCard BuildTelemetryComparisonCard(
        string beforePath,
        RecordingData before,
        AnalysisResult beforeAnalysis,
        string afterPath,
        RecordingData after,
        AnalysisResult afterAnalysis)
    {
        var beforeMetrics = BuildRunComparisonMetrics(before);
        var afterMetrics = BuildRunComparisonMetrics(after);
        // The lifted subtraction is null when either run has no fastest lap, and the ?? then
        // yields 0.
        var lapDelta = afterMetrics.FastestLap?.TotalSeconds - beforeMetrics.FastestLap?.TotalSeconds ?? 0;
        var topSpeedDelta = afterMetrics.MaxSpeedKph - beforeMetrics.MaxSpeedKph;
        var eventRateDelta = afterAnalysis.EventRatePerMinute - beforeAnalysis.EventRatePerMinute;

        var lapText = afterMetrics.FastestLap is null || beforeMetrics.FastestLap is null
            ? "Er is geen betrouwbare snelste ronde gevonden"
            : lapDelta <= -0.05
                ? $"De snelste ronde werd {Math.Abs(lapDelta):F2}s sneller"
                : lapDelta >= 0.05
                    ? $"De snelste ronde werd {lapDelta:F2}s langzamer"
                    : "De snelste ronde bleef vrijwel gelijk";

        var stabilityText = eventRateDelta >= 0.4
            ? $"de auto werd onrustiger ({beforeAnalysis.EventRatePerMinute:F1} -> {afterAnalysis.EventRatePerMinute:F1} correcties/min)"
            : eventRateDelta <= -0.4
                ? $"de auto werd rustiger ({beforeAnalysis.EventRatePerMinute:F1} -> {afterAnalysis.EventRatePerMinute:F1} correcties/min)"
                : $"de stabiliteit bleef ongeveer gelijk ({beforeAnalysis.EventRatePerMinute:F1} -> {afterAnalysis.EventRatePerMinute:F1} correcties/min)";

        var speedText = Math.Abs(topSpeedDelta) < 1
            ? $"topsnelheid bleef vrijwel gelijk rond {afterMetrics.MaxSpeedKph:F0} km/h"
            : topSpeedDelta > 0
                ? $"topsnelheid ging {topSpeedDelta:F0} km/h omhoog"
                : $"topsnelheid ging {Math.Abs(topSpeedDelta):F0} km/h omlaag";

        var setupChangeText = BuildSetupChangeText(before.Header.Setup, after.Header.Setup);
        var verdict = BuildComparisonVerdict(lapDelta, topSpeedDelta, eventRateDelta, before.Header.Setup, after.Header.Setup);

        return new AdviceCard
        {
            Priority = "Vergelijking",
            Title = "Vergelijking met vorige telemetry",
            Summary = $"{lapText}: {FormatLap(beforeMetrics.FastestLap)} -> {FormatLap(afterMetrics.FastestLap)}. De auto werd {stabilityText.Replace("de auto werd ", "", StringComparison.OrdinalIgnoreCase)} en {speedText}.",
            Why = $"{setupChangeText} {verdict}",
            Confidence = "Richting"
        };
    }

    /// <summary>
    /// The first matching branch wins, so order matters. With a lap delta of 0.12 s, an event-rate
    /// rise of 0.6 and 3 km/h more top speed, the first branch fails on speed and the second
    /// applies. The aero hint is appended to every verdict and may be empty.
    /// </summary>
    private static string BuildComparisonVerdict(
        double lapDelta,
        double topSpeedDelta,
        double eventRateDelta,
        SetupSnapshot? before,
        SetupSnapshot? after)
    {
        var aeroHint = BuildAeroBalanceHint(before, after);
        if (lapDelta > 0.05 && eventRateDelta > 0.4 && topSpeedDelta < 1)
        {
            return "Deze wijziging lijkt geen winst: de balans is verstoord zonder duidelijke topsnelheid erbij. " + aeroHint;
        }

        if (lapDelta > 0.05 && eventRateDelta > 0.4)
        {
            return "Je hebt wat snelheid gekocht, maar de ronde werd niet sneller omdat de auto meer correcties vraagt. " + aeroHint;
        }

        if (lapDelta <= -0.05 && eventRateDelta <= 0.4)
        {
            return "Deze richting lijkt te werken: sneller zonder duidelijke stabiliteitsstraf. " + aeroHint;
        }

        if (topSpeedDelta > 1 && lapDelta > -0.05 && lapDelta < 0.05)
        {
            return "Er is wel snelheid bijgekomen, maar nog geen duidelijke rondetijdwinst. Check of je die winst niet terugbetaalt in bochten of remzones. " + aeroHint;
        }

        return "Gebruik dit als richting en vergelijk liefst nog een run met dezelfde fuel/trackcondities. " + aeroHint;
    }

    /// <summary>
    /// A clear ride-height change is reported as the primary change; otherwise up to six changed
    /// entries are listed.
    /// </summary>
    private static string BuildSetupChangeText(SetupSnapshot? before, SetupSnapshot? after)
    {
        var rideHeightText = BuildRideHeightChangeText(before, after);
        if (!string.IsNullOrWhiteSpace(rideHeightText))
        {
            return rideHeightText;
        }

        var changes = BuildSetupChanges(before, after).Take(6).ToList();
        return changes.Count == 0
            ? "Ik zie geen duidelijke setupwijziging in de uitgelezen setupdata."
            : "Uitgelezen setupwijzigingen: " + string.Join(", ", changes) + ".";
    }

    /// <summary>
    /// Compares the left/right averages front and rear; a change under 0.3 mm at both ends is
    /// ignored. Front 50.0 to 49.2 and rear 70.0 to 69.5 give -0.8 and -0.5, which is lower at both
    /// ends; mixed signs are reported as changed otherwise.
    /// </summary>
    private static string BuildRideHeightChangeText(SetupSnapshot? before, SetupSnapshot? after)
    {
        var beforeFront = AverageSetupValue(before?.LeftFrontRideHeightMm, before?.RightFrontRideHeightMm);
        var afterFront = AverageSetupValue(after?.LeftFrontRideHeightMm, after?.RightFrontRideHeightMm);
        var beforeRear = AverageSetupValue(before?.LeftRearRideHeightMm, before?.RightRearRideHeightMm);
        var afterRear = AverageSetupValue(after?.LeftRearRideHeightMm, after?.RightRearRideHeightMm);

        if (beforeFront is null || afterFront is null || beforeRear is null || afterRear is null)
        {
            return "";
        }

        var frontDelta = afterFront.Value - beforeFront.Value;
        var rearDelta = afterRear.Value - beforeRear.Value;
        if (Math.Abs(frontDelta) < 0.3d && Math.Abs(rearDelta) < 0.3d)
        {
            return "";
        }

        var direction = frontDelta < -0.3d && rearDelta < -0.3d
            ? "lager gezet"
            : frontDelta > 0.3d && rearDelta > 0.3d
                ? "hoger gezet"
                : "anders gezet";

        return $"Primaire setupwijziging: ride height F/R {direction}: voor {beforeFront.Value:F1} -> {afterFront.Value:F1} mm, achter {beforeRear.Value:F1} -> {afterRear.Value:F1} mm. Toe/camber kunnen daardoor automatisch meeschuiven; ik behandel die niet als losse hoofdwijziging.";
    }

    /// <summary>
    /// The hint is only given when ride height moved by 0.3 mm or more at either end, or the rear
    /// wing by 0.2 degrees or more; the downforce sentence needs that value in both setups.
    /// </summary>
    private static string BuildAeroBalanceHint(SetupSnapshot? before, SetupSnapshot? after)
    {
        var beforeFront = AverageSetupValue(before?.LeftFrontRideHeightMm, before?.RightFrontRideHeightMm);
        var afterFront = AverageSetupValue(after?.LeftFrontRideHeightMm, after?.RightFrontRideHeightMm);
        var beforeRear = AverageSetupValue(before?.LeftRearRideHeightMm, before?.RightRearRideHeightMm);
        var afterRear = AverageSetupValue(after?.LeftRearRideHeightMm, after?.RightRearRideHeightMm);
        var rideHeightChanged = beforeFront is not null
            && afterFront is not null
            && beforeRear is not null
            && afterRear is not null
            && (Math.Abs(afterFront.Value - beforeFront.Value) >= 0.3d
                || Math.Abs(afterRear.Value - beforeRear.Value) >= 0.3d);
        var wingChanged = before?.RearWingDegrees is { } beforeWing
            && after?.RearWingDegrees is { } afterWing
            && Math.Abs(afterWing - beforeWing) >= 0.2d;

        if (!rideHeightChanged && !wingChanged)
        {
            return "";
        }

        var frontDfText = before?.FrontDownforcePercent is { } beforeFrontDf && after?.FrontDownforcePercent is { } afterFrontDf
            ? $" % front downforce ging van {beforeFrontDf:F1}% naar {afterFrontDf:F1}%."
            : "";

        return "Als de oude balans goed voelde en je alleen minder drag zoekt: verander niet zomaar de hele auto omlaag, maar test een aero-combinatie." + frontDfText + " Richtlijn uit de iRacing aero calculator: bij 1 graad minder rear wing houd je aero balance ongeveer gelijk door Front RH at speed ongeveer 1,5 mm hoger te zetten of Rear RH at speed ongeveer 5,0 mm lager te zetten. Daarna alleen houden als de achterkant planted blijft.";
    }

    /// <summary>
    /// Averages both sides when both are known, otherwise uses the known side, and returns null
    /// when neither is.
    /// </summary>
    private static double? AverageSetupValue(double? left, double? right)
    {
        if (left is not null && right is not null)
        {
            return (left.Value + right.Value) / 2d;
        }

        return left ?? right;
    }

    /// <summary>
    /// Keys match without regard to case, and only entries present in both setups with different
    /// text are reported; entries that exist on one side only are skipped. Two keys in the before
    /// setup that differ only in case make ToDictionary throw.
    /// </summary>
    private static IEnumerable<string> BuildSetupChanges(SetupSnapshot? before, SetupSnapshot? after)
    {
        var beforeEntries = before?.Entries
            .Where(IsComparableSetupEntry)
            .ToDictionary(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, SetupSnapshotEntry>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in after?.Entries.Where(IsComparableSetupEntry) ?? [])
        {
            if (beforeEntries.TryGetValue(entry.Key, out var beforeEntry)
                && !string.Equals(beforeEntry.ValueText, entry.ValueText, StringComparison.OrdinalIgnoreCase))
            {
                yield return $"{entry.DisplayName}: {beforeEntry.ValueText} -> {entry.ValueText}";
            }
        }
    }

    /// <summary>
    /// Keys containing last, temp, pressure or tread are always excluded; otherwise the display
    /// name must contain one of the listed words, matched as plain substrings.
    /// </summary>
    private static bool IsComparableSetupEntry(SetupSnapshotEntry entry)
    {
        var key = entry.Key.ToLowerInvariant();
        var name = entry.DisplayName.ToLowerInvariant();

        if (key.Contains("last") || key.Contains("temp") || key.Contains("pressure") || key.Contains("tread"))
        {
            return false;
        }

        return name.Contains("wing")
            || name.Contains("ride height")
            || name.Contains("splitter")
            || name.Contains("toe")
            || name.Contains("arb")
            || name.Contains("brake") || name.Contains("traction")
            || name.Contains("spring") || name.Contains("damper")
            || name.Contains("bump") || name.Contains("diff");
    }

    private sealed record RunComparisonMetrics(
        TimeSpan? FastestLap,
        double MaxSpeedKph,
        double FullThrottleShare);

    /// <summary>
    /// Only samples above 5 are counted as moving; top speed is their maximum × 3.6. The fastest
    /// lap uses looser rules than BuildLapSelections: it needs the same sample count and 20 s, but
    /// only a 0.70 span of the lap and no later lap. Min over nullable durations yields null when
    /// no lap qualifies.
    /// </summary>
    private static RunComparisonMetrics BuildRunComparisonMetrics(RecordingData recording)
    {
        var movingSamples = recording.Samples.Where(sample => sample.Speed > 5f).ToList();
        var topSpeed = movingSamples.Count == 0 ? 0 : movingSamples.Max(sample => sample.Speed) * 3.6d;
        var fullThrottleShare = movingSamples.Count == 0
            ? 0
            : movingSamples.Count(sample => sample.Throttle >= 0.98f && sample.Brake <= 0.03f && sample.Speed > 12f) / (double)movingSamples.Count;

        return new RunComparisonMetrics(
            recording.Samples
                .Where(sample => sample.LapCompleted >= 0 && sample.LapDistPct is >= 0f and <= 1f)
                .GroupBy(sample => sample.LapCompleted)
                .Select(group =>
                {
                    var ordered = group.OrderBy(sample => sample.ElapsedMicros).ToList();
                    if (ordered.Count < Math.Max(30, recording.Header.SampleRateHz * 10))
                    {
                        return (TimeSpan?)null;
                    }

                    if (ordered.Max(sample => sample.LapDistPct) - ordered.Min(sample => sample.LapDistPct) < 0.70f)
                    {
                        return (TimeSpan?)null;
                    }

                    var duration = TimeSpan.FromMicroseconds(Math.Max(0, (long)(ordered[^1].ElapsedMicros - ordered[0].ElapsedMicros)));
                    return duration < TimeSpan.FromSeconds(20) ? null : duration;
                })
                .Where(duration => duration is not null)
                .Min(),
            topSpeed,
            fullThrottleShare);
    }

    /// <summary>
    /// A missing lap prints as "?" so the comparison text stays readable.
    /// </summary>
    private static string FormatLap(TimeSpan? lap)
    {
        return lap is null ? "?" : lap.Value.ToString(@"mm\:ss\.fff");
    }

    /// <summary>
    /// Prefers the informational version, then the assembly version, and falls back to 0.0.0.
    /// </summary>
    private static string CurrentVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
    }

    /// <summary>
    /// Only the left-side ride heights are shown, and the damper note appears when any damper value
    /// is loaded.
    /// </summary>
    private string BuildSetupSourceText(SetupSnapshot setup, string source)
    {
        var wing = setup.RearWingDegrees.HasValue ? $"wing {setup.RearWingDegrees:F1}" : "wing ?";
        var df = setup.FrontDownforcePercent.HasValue ? $", front DF {setup.FrontDownforcePercent:F1}%" : "";
        var rh = setup.LeftFrontRideHeightMm.HasValue && setup.LeftRearRideHeightMm.HasValue
            ? $"static F/R {setup.LeftFrontRideHeightMm:F1}/{setup.LeftRearRideHeightMm:F1} mm"
            : "static F/R ?";
        var arb = BuildArbSourceText(setup);
        var damper = setup.HasDamperValues ? SelectedLanguage.Code == "en" ? ", dampers loaded" : ", dampers geladen" : "";

        return SelectedLanguage.Code == "en"
            ? $"Live setup loaded from iRacing ({source}): {wing}{df}, {rh}, {arb}{damper}."
            : $"Live setup geladen uit iRacing ({source}): {wing}{df}, {rh}, {arb}{damper}.";
    }

    /// <summary>
    /// Both numbered settings take precedence over both diameters; if neither pair is complete, a
    /// front value alone is shown, diameter first.
    /// </summary>
    private static string BuildArbSourceText(SetupSnapshot setup)
    {
        if (setup.FrontArb.HasValue && setup.RearArb.HasValue)
        {
            return $"ARB {setup.FrontArb}/{setup.RearArb}";
        }

        if (setup.FrontArbDiameterMm.HasValue && setup.RearArbDiameterMm.HasValue)
        {
            return $"ARB F/R {setup.FrontArbDiameterMm:F2}/{setup.RearArbDiameterMm:F2} mm";
        }

        if (setup.FrontArbDiameterMm.HasValue)
        {
            return $"front ARB {setup.FrontArbDiameterMm:F2} mm";
        }

        if (setup.FrontArb.HasValue)
        {
            return $"front ARB {setup.FrontArb}";
        }

        return "ARB ?";
    }

    private string T(string key) => _localization.Translate(key);

    private string Tf(string key, params object?[] args) => _localization.Format(key, args);

    /// <summary>
    /// Goal, corner focus and exit grip are fixed; only active symptoms with their severity are
    /// passed, together with the current setup and language.
    /// </summary>
    private SetupTuningIntent BuildTuningIntent()
    {
        return new SetupTuningIntent
        {
            Goal = SetupGoal.Balanced,
            CornerSpeedFocus = CornerSpeedFocus.Both,
            PrioritizeExitGrip = false,
            Symptoms = SetupSymptoms
                .Where(item => item.IsActive)
                .Select(item => new SetupSymptomSelection
                {
                    Key = item.Key,
                    Severity = item.Severity
                })
                .ToList(),
            Setup = _liveSetup,
            LanguageCode = SelectedLanguage.Code
        };
    }

    /// <summary>
    /// Looks upward from the app folder, then from the working folder, for the solution file and
    /// uses its Recordings subfolder. Failing that, it uses a fixed drive root, creating the folder
    /// there, and as a last resort the AppData path. Every branch returns a path, so the null
    /// checks in callers never trigger.
    /// </summary>
    private static string? ResolveRecordingsFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null)
        {
            if (File.Exists(Path.Combine(dir.FullName, "IxlaRio.sln")))
            {
                return Path.Combine(dir.FullName, "Recordings");
            }

            dir = dir.Parent;
        }

        dir = new DirectoryInfo(Environment.CurrentDirectory);
        while (dir is not null)
        {
            if (File.Exists(Path.Combine(dir.FullName, "IxlaRio.sln")))
            {
                return Path.Combine(dir.FullName, "Recordings");
            }

            dir = dir.Parent;
        }

        const string fallbackRoot = @"G:\IXLARIO";
        if (Directory.Exists(fallbackRoot))
        {
            var fallbackRecordings = Path.Combine(fallbackRoot, "Record");
            Directory.CreateDirectory(fallbackRecordings);
            return fallbackRecordings;
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxlaRio", "SetupAdvisor", "Recordings");
    }

    /// <summary>
    /// Tries a fixed folder first, then the telemetry folder under Documents; returns null when
    /// neither exists.
    /// </summary>
    private static string? ResolveIbtTelemetryFolder()
    {
        const string defaultPath = @"F:\MijnDocumenten\iRacing\telemetry";
        if (Directory.Exists(defaultPath))
        {
            return defaultPath;
        }

        var fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "iRacing",
            "telemetry");
        return Directory.Exists(fallback) ? fallback : null;
    }

    /// <summary>
    /// The handle is zero until the native window exists, which is why this runs on both
    /// SourceInitialized and Loaded.
    /// </summary>
    private void ApplyNativeTitleBarTheme()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var enabled = 1;
        var result = DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
        if (result != 0)
        {
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeBefore2004, ref enabled, sizeof(int));
        }
    }

    /// <summary>
    /// Raises PropertyChanged only for a real change and returns whether the field changed, which
    /// setters use to skip saving or reanalysis.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
