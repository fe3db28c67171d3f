/*
 * Supplies user-facing text in Dutch or English from two built-in string tables and tells
 * listeners when the active language changes. Callers read text through the indexer or Translate,
 * or through Format for templates with placeholders. Each lookup tries the active table first,
 * then the Dutch table, and finally returns the key itself. SetLanguage is the only way to change
 * the active language, and it reduces any input to "en" or "nl" before storing it. After a real
 * change it raises PropertyChanged for LanguageCode and for the indexer, so bound text can refresh
 * without the caller re-reading each key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SetupAdvisor.Services;

/// <summary>
/// Implements INotifyPropertyChanged so an instance can act as a binding source, and a language
/// switch reaches bound text through events instead of through a rebuilt view. All instances read
/// the same static tables. Only the selected language code belongs to each instance, so two
/// instances can show different languages at the same time.
/// </summary>
public sealed class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// Static and shared by all instances, and exposed only as IReadOnlyDictionary, so code holding
    /// this field cannot add entries without a cast. The outer table matches language codes
    /// case-insensitively, so "EN" and "en" reach the same table. Each inner table matches keys
    /// with ordinal, case-sensitive comparison, so "telemetry" does not find "Telemetry". Keys
    /// ending in Format hold composite format strings such as {0:F1} or {1:F2} and are meant for
    /// Format. Dotted keys such as "Symptom.Bottoming.Title" or "Severity.Clear" must match
    /// character for character. The "nl" table is also the fallback for every lookup, so a key
    /// added only there still shows, in Dutch, when English is active.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Languages =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["nl"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Language"] = "Taal",
                ["Dutch"] = "Nederlands",
                ["English"] = "English",
                ["SetupDirection"] = "Setup richting",
                ["SetupDirectionMenu"] = "ST  Setup richting",
                ["AnalyzeSubtitle"] = "Analyseer iRacing .ibt telemetrie en zie of onrust vooral ontstaat bij remmen, rollen, accelereren of curbs.",
                ["LoadLatestTelemetry"] = "Laatste iRacing telemetrie laden",
                ["LoadEarlierTelemetry"] = "Eerdere iRacing telemetrie laden",
                ["CompareLatestTwo"] = "Vergelijk laatste 2",
                ["LoadLiveSetup"] = "Live setup laden",
                ["ImportSetupExport"] = "Setup export importeren",
                ["StartRecording"] = "Recording starten",
                ["StopRecording"] = "Recording stoppen",
                ["OpenRecording"] = "Recording openen",
                ["LoadLatestRecording"] = "Laatste recording laden",
                ["OpenRecordingsFolder"] = "Recordings-map openen",
                ["AnalysisBase"] = "Analysebasis",
                ["License"] = "Licentie",
                ["Check"] = "Controleer",
                ["LinkTwitch"] = "Link Twitch",
                ["Twitch"] = "Twitch",
                ["Donation"] = "Donatie",
                ["CarDatabase"] = "Auto database",
                ["DriverName"] = "Driver name",
                ["Updates"] = "Updates",
                ["CheckUpdate"] = "Check update",
                ["Install"] = "Installeer",
                ["Telemetry"] = "Telemetrie",
                ["CorrectionEvents"] = "Correctie-events",
                ["DominantPattern"] = "Dominant patroon",
                ["PeakSeverity"] = "Peak severity",
                ["TelemetrySummary"] = "Telemetry samenvatting",
                ["TrackMap"] = "Trackmap",
                ["ShowAll"] = "Alles tonen",
                ["HideAll"] = "Alles verbergen",
                ["CorrectionsPerPhase"] = "Correcties per fase",
                ["FullThrottlePerLap"] = "Volgas per ronde",
                ["DrivingStyleTips"] = "Rijstijl tips",
                ["DrivingStyleTipsSubtitle"] = "Inputpatronen die in deze telemetry zichtbaar samenhangen met onbalans.",
                ["SetupTips"] = "Setup tips",
                ["SetupTipsSubtitle"] = "Bovenaan staat de setup-richting om als eerste te testen. Doe daarna steeds 1 wijziging per run.",
                ["Workflow"] = "Workflow: laad je laatste iRacing .ibt telemetrie, bekijk het advies, wijzig 1 setupwaarde en vergelijk daarna met een nieuwe .ibt run.",
                ["SetupDirectionSubtitle"] = "Leg vast wat je voelt in de auto. Deze input wordt gecombineerd met telemetry en de actuele setupwaarden.",
                ["ResetComplaints"] = "Reset klachten",
                ["UpdateAdvice"] = "Advies bijwerken",
                ["CarSetupSource"] = "Auto/setup bron",
                ["WorkMethod"] = "Werkwijze",
                ["ChangeOneSetupValue"] = "Wijzig 1 setupwaarde per run",
                ["ChangeOneSetupValueBody"] = "De bovenste setup tip blijft de eerste test. Daarna opnieuw rijden en vergelijken.",
                ["ConfidenceFormat"] = "Zekerheid: {0}",
                ["ShareCorrectionsFormat"] = "{0:P0} van alle correcties",
                ["AverageSeverityFormat"] = "Gemiddelde zwaarte {0:F1}",
                ["NotChecked"] = "Nog niet gecontroleerd",
                ["StoreLicenseInitial"] = "Controleer je Microsoft Store aankoop voordat je SetupAdvisor gebruikt.",
                ["TeamLicenseInitial"] = "Controleer eerst je Twitch/licentie voordat je SetupAdvisor gebruikt.",
                ["UpdateInitial"] = "Controleer updates vanaf je VPS.",
                ["NoTelemetryLoaded"] = "Geen iRacing telemetrie geladen.",
                ["NoFileYet"] = "Nog geen bestand",
                ["LoadIbtToAnalyze"] = "Laad een .ibt bestand om te analyseren.",
                ["NoAnalysisYet"] = "Nog geen analyse.",
                ["ConfidenceAfterAnalysis"] = "Zekerheid verschijnt na analyse.",
                ["AverageSpeedFormat"] = "Gemiddelde snelheid {0:F0} km/h",
                ["LoadTelemetrySummary"] = "Laad iRacing .ibt telemetrie om te zien waar de auto onrustig wordt.",
                ["FullThrottleAfterLoad"] = "Volgasanalyse verschijnt na het laden van .ibt telemetrie.",
                ["TrackMapAfterLoad"] = "Trackmap verschijnt na het laden van .ibt telemetrie.",
                ["LiveSetupNotLoaded"] = "Live setup nog niet geladen.",
                ["NoManualSymptoms"] = "Geen handmatige setupklachten geselecteerd. De setup tips gebruiken nu alleen telemetry, setupdoel en bochtfocus.",
                ["ManualSymptomsActiveFormat"] = "Handmatige setupklachten actief: {0}. Deze wegen mee in de setup tips zodra je telemetry laadt of opnieuw analyseert.",
                ["AdviceUpdated"] = "Advies bijgewerkt",
                ["ChoicesSavedLoadTelemetry"] = "Keuzes opgeslagen. Laad telemetry voor nieuw advies.",
                ["LoadedFormat"] = "Geladen: {0}",
                ["ComparisonFormat"] = "Vergelijking: {0} -> {1}",
                ["TelemetryComparisonFailed"] = "Telemetrievergelijking kon niet worden geladen.",
                ["TelemetryLoadFailed"] = "Telemetrie kon niet worden geladen.",
                ["StoreLicenseChecking"] = "Store licentie controleren",
                ["LicenseChecking"] = "Licentie controleren",
                ["SavedLicenseChecking"] = "Opgeslagen licentie controleren",
                ["StorePurchaseChecking"] = "Microsoft Store aankoop wordt gecontroleerd...",
                ["TeamLicenseChecking"] = "Twitch subscription/trial wordt gecontroleerd...",
                ["StoreLicenseActive"] = "Microsoft Store licentie actief.",
                ["LicenseActive"] = "Licentie actief",
                ["LicenseActiveSentence"] = "Licentie actief.",
                ["NoActiveLicenseFormat"] = "Geen actieve licentie: {0}",
                ["CheckFailed"] = "Controle mislukt",
                ["AutoLicenseCheckFailed"] = "Automatische licentiecontrole mislukt.",
                ["LicenseCheckFailed"] = "Licentiecontrole mislukt.",
                ["StoreUpdates"] = "Microsoft Store",
                ["StoreUpdatesBody"] = "Deze versie ontvangt updates via Microsoft Store.",
                ["StoreUpdatesInstallBody"] = "Deze versie wordt via Microsoft Store bijgewerkt.",
                ["CheckingUpdateFeed"] = "Updatefeed controleren",
                ["FetchingManifest"] = "Manifest wordt opgehaald vanaf de VPS...",
                ["UpToDate"] = "Up-to-date",
                ["NoNewBuildFormat"] = "Geen nieuwe build gevonden. Huidige versie: {0}.",
                ["CurrentVersionFormat"] = "Huidige versie: {0}.",
                ["UpdateAvailable"] = "Update beschikbaar",
                ["UpdateReadyFormat"] = "Versie {0} staat klaar op de VPS.",
                ["UpdateCheckFailed"] = "Updatecontrole mislukt",
                ["DownloadingUpdate"] = "Update downloaden",
                ["PreparingUpdateFormat"] = "Versie {0} wordt gedownload en voorbereid.",
                ["UpdateStarted"] = "Update gestart",
                ["InstallingUpdateFormat"] = "Versie {0} wordt nu geinstalleerd.",
                ["InstallFailed"] = "Installatie mislukt",
                ["StoreLicenseRequired"] = "SetupAdvisor is niet bruikbaar zonder actieve Microsoft Store licentie. Controleer de aankoop met het Microsoft-account waarmee je de app hebt gekocht.",
                ["TeamLicenseRequired"] = "SetupAdvisor is niet bruikbaar zonder actieve Twitch subscription, Twitch trial of handmatige licentie. Controleer eerst je licentie.",
                ["NoActiveLicenseFound"] = "Geen actieve licentie gevonden.",
                ["LicenseActiveUntilFormat"] = "Licentie actief tot {0:g}.",
                ["TwitchTrialActive"] = "Twitch subscription of trial is actief.",
                ["SectorAdviceTitleFormat"] = "Sector {0}: {1:F2}s verlies op je beste sector",
                ["SectorAdviceSummaryFormat"] = "Dit was je snelste ronde, maar sector {0} was {1:F2}s langzamer dan je beste sector {0} uit ronde {2}.",
                ["SectorAdvicePriority"] = "Rijstijl",
                ["SectorAdviceConfidence"] = "Gemiddeld",
                ["SectorBrakeEarlierFormat"] = "In ronde {0} rem je ongeveer {1:F1}m eerder en neem je {2:F1} km/h meer exitsnelheid mee. Test dezelfde remstart en laat de auto eerder rechtuit lopen.",
                ["SectorExitBetterFormat"] = "In ronde {0} is de exit {1:F1} km/h sneller. Vergelijk vooral je lijn vanaf apex naar exit en bouw gas iets rustiger op.",
                ["SectorApexBetterFormat"] = "In ronde {0} ligt de snelste lijn ongeveer {1:F1}m anders rond de apex. Gebruik die lijn als referentie en kijk of je minder correcties nodig hebt.",
                ["SectorGenericHintFormat"] = "Ronde {0} is je beste referentie voor deze sector. Vergelijk rempunt, minimumsnelheid en gasopbouw met je snelste ronde.",
                ["Symptom.HighSpeedUndersteer.Title"] = "Onderstuur in high-speed bochten",
                ["Symptom.HighSpeedUndersteer.Description"] = "De auto wil op snelheid niet naar de apex of schuift over de voorbanden.",
                ["Symptom.HighSpeedUndersteer.Category"] = "Aero / front grip",
                ["Symptom.ExitInstability.Title"] = "Onrust bij bocht exits",
                ["Symptom.ExitInstability.Description"] = "De achterkant wordt nerveus zodra je gas opbouwt of opschakelt.",
                ["Symptom.ExitInstability.Category"] = "Power / rear grip",
                ["Symptom.BrakingInstability.Title"] = "Onrust bij aanremmen",
                ["Symptom.BrakingInstability.Description"] = "De auto beweegt of breekt uit zodra je remdruk opbouwt.",
                ["Symptom.BrakingInstability.Category"] = "Brake bias / rear stability",
                ["Symptom.LowStraightLineSpeed.Title"] = "Te weinig straightline snelheid",
                ["Symptom.LowStraightLineSpeed.Description"] = "Je mist topsnelheid of de auto voelt te veel draggy op rechte stukken.",
                ["Symptom.LowStraightLineSpeed.Category"] = "Drag / gearing",
                ["Symptom.LazyTurnIn.Title"] = "Te weinig reactie bij insturen",
                ["Symptom.LazyTurnIn.Description"] = "De auto reageert traag op de eerste stuurinput.",
                ["Symptom.LazyTurnIn.Category"] = "Turn-in response",
                ["Symptom.MidCornerOversteer.Title"] = "Overstuur mid-corner",
                ["Symptom.MidCornerOversteer.Description"] = "De achterkant roteert te veel zodra rem en gas los zijn.",
                ["Symptom.MidCornerOversteer.Category"] = "Coast balance",
                ["Symptom.CurbInstability.Title"] = "Onrust over curbs en hobbels",
                ["Symptom.CurbInstability.Description"] = "De auto stuitert, verliest contact of blijft natrillen na curbs.",
                ["Symptom.CurbInstability.Category"] = "Suspension",
                ["Symptom.PowerUndersteer.Title"] = "Onderstuur op power",
                ["Symptom.PowerUndersteer.Description"] = "Bij gas geven loopt de auto wijd in plaats van te roteren.",
                ["Symptom.PowerUndersteer.Category"] = "Diff / ARB",
                ["Symptom.FrontLocking.Title"] = "Voorwielen blokkeren snel",
                ["Symptom.FrontLocking.Description"] = "De voorkant lockt of ABS grijpt vroeg in tijdens aanremmen.",
                ["Symptom.FrontLocking.Category"] = "Brake balance",
                ["Symptom.RearLocking.Title"] = "Achterkant instabiel onder remmen",
                ["Symptom.RearLocking.Description"] = "De achterkant komt los of wordt licht bij hard remmen.",
                ["Symptom.RearLocking.Category"] = "Brake / diff coast",
                ["Symptom.PoorTraction.Title"] = "Te weinig tractie",
                ["Symptom.PoorTraction.Description"] = "De auto krijgt vermogen slecht naar de baan bij exit.",
                ["Symptom.PoorTraction.Category"] = "Rear compliance",
                ["Symptom.Bottoming.Title"] = "Bottoming of platform raakt grond",
                ["Symptom.Bottoming.Description"] = "De auto slaat hard door of voelt alsof aero/platform instort.",
                ["Symptom.Bottoming.Category"] = "Ride height",
                ["Severity.Light"] = "Licht",
                ["Severity.Noticeable"] = "Merkbaar",
                ["Severity.Clear"] = "Duidelijk",
                ["Severity.Severe"] = "Ernstig",
                ["Severity.RaceBreaking"] = "Racebrekend"
            },
            ["en"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Language"] = "Language",
                ["Dutch"] = "Nederlands",
                ["English"] = "English",
                ["SetupDirection"] = "Setup direction",
                ["SetupDirectionMenu"] = "ST  Setup direction",
                ["AnalyzeSubtitle"] = "Analyze iRacing .ibt telemetry and see whether instability mostly appears under braking, roll, acceleration, or curbs.",
                ["LoadLatestTelemetry"] = "Load latest iRacing telemetry",
                ["LoadEarlierTelemetry"] = "Load earlier iRacing telemetry",
                ["CompareLatestTwo"] = "Compare latest 2",
                ["LoadLiveSetup"] = "Load live setup",
                ["ImportSetupExport"] = "Import setup export",
                ["StartRecording"] = "Start recording",
                ["StopRecording"] = "Stop recording",
                ["OpenRecording"] = "Open recording",
                ["LoadLatestRecording"] = "Load latest recording",
                ["OpenRecordingsFolder"] = "Open recordings folder",
                ["AnalysisBase"] = "Analysis base",
                ["License"] = "License",
                ["Check"] = "Check",
                ["LinkTwitch"] = "Link Twitch",
                ["Twitch"] = "Twitch",
                ["Donation"] = "Donate",
                ["CarDatabase"] = "Car database",
                ["DriverName"] = "Driver name",
                ["Updates"] = "Updates",
                ["CheckUpdate"] = "Check update",
                ["Install"] = "Install",
                ["Telemetry"] = "Telemetry",
                ["CorrectionEvents"] = "Correction events",
                ["DominantPattern"] = "Dominant pattern",
                ["PeakSeverity"] = "Peak severity",
                ["TelemetrySummary"] = "Telemetry summary",
                ["TrackMap"] = "Track map",
                ["ShowAll"] = "Show all",
                ["HideAll"] = "Hide all",
                ["CorrectionsPerPhase"] = "Corrections by phase",
                ["FullThrottlePerLap"] = "Full throttle by lap",
                ["DrivingStyleTips"] = "Driving style tips",
                ["DrivingStyleTipsSubtitle"] = "Input patterns in this telemetry that visibly correlate with balance issues.",
                ["SetupTips"] = "Setup tips",
                ["SetupTipsSubtitle"] = "The first setup direction is the first thing to test. Make one change per run after that.",
                ["Workflow"] = "Workflow: load your latest iRacing .ibt telemetry, review the advice, change one setup value, then compare with a new .ibt run.",
                ["SetupDirectionSubtitle"] = "Record what you feel in the car. This input is combined with telemetry and current setup values.",
                ["ResetComplaints"] = "Reset symptoms",
                ["UpdateAdvice"] = "Update advice",
                ["CarSetupSource"] = "Car/setup source",
                ["WorkMethod"] = "Method",
                ["ChangeOneSetupValue"] = "Change one setup value per run",
                ["ChangeOneSetupValueBody"] = "The top setup tip remains the first test. Drive again afterwards and compare.",
                ["ConfidenceFormat"] = "Confidence: {0}",
                ["ShareCorrectionsFormat"] = "{0:P0} of all corrections",
                ["AverageSeverityFormat"] = "Average severity {0:F1}",
                ["NotChecked"] = "Not checked yet",
                ["StoreLicenseInitial"] = "Check your Microsoft Store purchase before using SetupAdvisor.",
                ["TeamLicenseInitial"] = "Check your Twitch/license before using SetupAdvisor.",
                ["UpdateInitial"] = "Check updates from your VPS.",
                ["NoTelemetryLoaded"] = "No iRacing telemetry loaded.",
                ["NoFileYet"] = "No file yet",
                ["LoadIbtToAnalyze"] = "Load a .ibt file to analyze.",
                ["NoAnalysisYet"] = "No analysis yet.",
                ["ConfidenceAfterAnalysis"] = "Confidence appears after analysis.",
                ["AverageSpeedFormat"] = "Average speed {0:F0} km/h",
                ["LoadTelemetrySummary"] = "Load iRacing .ibt telemetry to see where the car becomes unstable.",
                ["FullThrottleAfterLoad"] = "Full throttle analysis appears after loading .ibt telemetry.",
                ["TrackMapAfterLoad"] = "Track map appears after loading .ibt telemetry.",
                ["LiveSetupNotLoaded"] = "Live setup not loaded yet.",
                ["NoManualSymptoms"] = "No manual setup symptoms selected. Setup tips now only use telemetry, setup target, and corner focus.",
                ["ManualSymptomsActiveFormat"] = "Manual setup symptoms active: {0}. These are included in setup tips when you load telemetry or analyze again.",
                ["AdviceUpdated"] = "Advice updated",
                ["ChoicesSavedLoadTelemetry"] = "Choices saved. Load telemetry for new advice.",
                ["LoadedFormat"] = "Loaded: {0}",
                ["ComparisonFormat"] = "Comparison: {0} -> {1}",
                ["TelemetryComparisonFailed"] = "Telemetry comparison could not be loaded.",
                ["TelemetryLoadFailed"] = "Telemetry could not be loaded.",
                ["StoreLicenseChecking"] = "Checking Store license",
                ["LicenseChecking"] = "Checking license",
                ["SavedLicenseChecking"] = "Checking saved license",
                ["StorePurchaseChecking"] = "Checking Microsoft Store purchase...",
                ["TeamLicenseChecking"] = "Checking Twitch subscription/trial...",
                ["StoreLicenseActive"] = "Microsoft Store license active.",
                ["LicenseActive"] = "License active",
                ["LicenseActiveSentence"] = "License active.",
                ["NoActiveLicenseFormat"] = "No active license: {0}",
                ["CheckFailed"] = "Check failed",
                ["AutoLicenseCheckFailed"] = "Automatic license check failed.",
                ["LicenseCheckFailed"] = "License check failed.",
                ["StoreUpdates"] = "Microsoft Store",
                ["StoreUpdatesBody"] = "This version receives updates through Microsoft Store.",
                ["StoreUpdatesInstallBody"] = "This version is updated through Microsoft Store.",
                ["CheckingUpdateFeed"] = "Checking update feed",
                ["FetchingManifest"] = "Fetching manifest from the VPS...",
                ["UpToDate"] = "Up to date",
                ["NoNewBuildFormat"] = "No new build found. Current version: {0}.",
                ["CurrentVersionFormat"] = "Current version: {0}.",
                ["UpdateAvailable"] = "Update available",
                ["UpdateReadyFormat"] = "Version {0} is ready on the VPS.",
                ["UpdateCheckFailed"] = "Update check failed",
                ["DownloadingUpdate"] = "Downloading update",
                ["PreparingUpdateFormat"] = "Version {0} is being downloaded and prepared.",
                ["UpdateStarted"] = "Update started",
                ["InstallingUpdateFormat"] = "Version {0} is now being installed.",
                ["InstallFailed"] = "Installation failed",
                ["StoreLicenseRequired"] = "SetupAdvisor cannot be used without an active Microsoft Store license. Check the purchase with the Microsoft account that bought the app.",
                ["TeamLicenseRequired"] = "SetupAdvisor cannot be used without an active Twitch subscription, Twitch trial, or manual license. Check your license first.",
                ["NoActiveLicenseFound"] = "No active license found.",
                ["LicenseActiveUntilFormat"] = "License active until {0:g}.",
                ["TwitchTrialActive"] = "Twitch subscription or trial is active.",
                ["SectorAdviceTitleFormat"] = "Sector {0}: {1:F2}s lost to your best sector",
                ["SectorAdviceSummaryFormat"] = "This was your fastest lap, but sector {0} was {1:F2}s slower than your best sector {0} from lap {2}.",
                ["SectorAdvicePriority"] = "Driving style",
                ["SectorAdviceConfidence"] = "Medium",
                ["SectorBrakeEarlierFormat"] = "In lap {0} you brake about {1:F1}m earlier and carry {2:F1} km/h more exit speed. Test the same brake start and let the car run straighter on exit.",
                ["SectorExitBetterFormat"] = "In lap {0} the exit is {1:F1} km/h faster. Compare your line from apex to exit and build throttle a little more progressively.",
                ["SectorApexBetterFormat"] = "In lap {0} the fastest line is about {1:F1}m different around the apex. Use that line as reference and check whether it needs fewer corrections.",
                ["SectorGenericHintFormat"] = "Lap {0} is your best reference for this sector. Compare braking point, minimum speed, and throttle pickup with your fastest lap.",
                ["Symptom.HighSpeedUndersteer.Title"] = "High-speed understeer",
                ["Symptom.HighSpeedUndersteer.Description"] = "The car does not want to reach the apex at speed or slides across the front tires.",
                ["Symptom.HighSpeedUndersteer.Category"] = "Aero / front grip",
                ["Symptom.ExitInstability.Title"] = "Unstable corner exits",
                ["Symptom.ExitInstability.Description"] = "The rear becomes nervous as you build throttle or upshift.",
                ["Symptom.ExitInstability.Category"] = "Power / rear grip",
                ["Symptom.BrakingInstability.Title"] = "Unstable under braking",
                ["Symptom.BrakingInstability.Description"] = "The car moves around or steps out as you build brake pressure.",
                ["Symptom.BrakingInstability.Category"] = "Brake bias / rear stability",
                ["Symptom.LowStraightLineSpeed.Title"] = "Low straight-line speed",
                ["Symptom.LowStraightLineSpeed.Description"] = "You are missing top speed or the car feels too draggy on straights.",
                ["Symptom.LowStraightLineSpeed.Category"] = "Drag / gearing",
                ["Symptom.LazyTurnIn.Title"] = "Lazy turn-in response",
                ["Symptom.LazyTurnIn.Description"] = "The car reacts slowly to the first steering input.",
                ["Symptom.LazyTurnIn.Category"] = "Turn-in response",
                ["Symptom.MidCornerOversteer.Title"] = "Mid-corner oversteer",
                ["Symptom.MidCornerOversteer.Description"] = "The rear rotates too much when brake and throttle are released.",
                ["Symptom.MidCornerOversteer.Category"] = "Coast balance",
                ["Symptom.CurbInstability.Title"] = "Unstable over curbs and bumps",
                ["Symptom.CurbInstability.Description"] = "The car bounces, loses contact, or keeps oscillating after curbs.",
                ["Symptom.CurbInstability.Category"] = "Suspension",
                ["Symptom.PowerUndersteer.Title"] = "Power understeer",
                ["Symptom.PowerUndersteer.Description"] = "On throttle, the car runs wide instead of rotating.",
                ["Symptom.PowerUndersteer.Category"] = "Diff / ARB",
                ["Symptom.FrontLocking.Title"] = "Fronts lock too easily",
                ["Symptom.FrontLocking.Description"] = "The front locks or ABS intervenes early under braking.",
                ["Symptom.FrontLocking.Category"] = "Brake balance",
                ["Symptom.RearLocking.Title"] = "Rear unstable under braking",
                ["Symptom.RearLocking.Description"] = "The rear steps out or becomes light under hard braking.",
                ["Symptom.RearLocking.Category"] = "Brake / diff coast",
                ["Symptom.PoorTraction.Title"] = "Poor traction",
                ["Symptom.PoorTraction.Description"] = "The car struggles to put power down on exit.",
                ["Symptom.PoorTraction.Category"] = "Rear compliance",
                ["Symptom.Bottoming.Title"] = "Bottoming or platform hitting",
                ["Symptom.Bottoming.Description"] = "The car bottoms hard or feels like aero/platform support collapses.",
                ["Symptom.Bottoming.Category"] = "Ride height",
                ["Severity.Light"] = "Light",
                ["Severity.Noticeable"] = "Noticeable",
                ["Severity.Clear"] = "Clear",
                ["Severity.Severe"] = "Severe",
                ["Severity.RaceBreaking"] = "Run-breaking"
            }
        };

    /// <summary>
    /// Starts as "nl", so a new instance shows Dutch until SetLanguage is called with "en". Only
    /// SetLanguage writes this field, and only with a value from NormalizeLanguageCode. It
    /// therefore always names one of the two tables in Languages.
    /// </summary>
    private string _languageCode = "nl";

    /// <summary>
    /// Raised by OnPropertyChanged after SetLanguage switches languages, once for LanguageCode and
    /// once for "Item[]". While nothing is subscribed the field is null and no event is raised.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Exposes the active code, always "nl" or "en" in lower case. Passing this value back into
    /// SetLanguage does nothing, because it already equals the stored code.
    /// </summary>
    public string LanguageCode => _languageCode;

    /// <summary>
    /// Lets bindings and code read text as service["Key"]. It forwards to Translate and has the
    /// same fallback chain. C# names this indexer Item by default, which is why SetLanguage
    /// announces "Item[]" to make indexer reads refresh.
    /// </summary>
    public string this[string key] => Translate(key);

    /// <summary>
    /// Switches the active language. Any input other than "en" in some casing selects Dutch, so
    /// "de", "" and "english" all give "nl". Events fire only when the normalized code differs from
    /// the current one. For example, SetLanguage("EN") while "en" is active changes nothing and
    /// raises nothing.
    /// </summary>
    public void SetLanguage(string languageCode)
    {
        // Normalized first so that the comparison below and the stored field only ever see the two
        // table codes. For example, "En" becomes "en" and "fr" becomes "nl".
        var normalized = NormalizeLanguageCode(languageCode);
        // The comparison ignores case, although both sides are already lower case after
        // normalization. An unchanged language returns early, so listeners get no refresh request
        // when the text would stay the same.
        if (string.Equals(_languageCode, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The field is written before any event is raised. A handler that reads LanguageCode or
        // the indexer during the event therefore already sees the new language.
        _languageCode = normalized;
        // Notifies listeners of LanguageCode. nameof keeps this string in step with the property's
        // name if the property is renamed.
        OnPropertyChanged(nameof(LanguageCode));
        // Binding engines use "Item[]" as the property name of an indexer. Raising it asks each
        // binding of the form [Key] to read its text again through Translate. Without this event,
        // bound labels keep the old language even though LanguageCode has changed.
        OnPropertyChanged("Item[]");
    }

    /// <summary>
    /// Looks a key up in three steps: the active table, then the Dutch table, then the key itself.
    /// With "en" active, "Telemetry" returns "Telemetry" from the English table. A key that neither
    /// table contains, such as "Foo", comes back as "Foo", so a missing entry shows on screen as
    /// its raw key instead of as an empty string or an exception. A null key makes the dictionary
    /// lookup throw ArgumentNullException.
    /// </summary>
    public string Translate(string key)
    {
        // This first lookup can only miss on the key, because _languageCode always names an
        // existing table. Both lookups must succeed for the active language's text to be returned.
        if (Languages.TryGetValue(_languageCode, out var values) && values.TryGetValue(key, out var value))
        {
            // Returned exactly as stored. Templates read through the indexer keep their
            // placeholder braces, such as {0:P0}, until they go through Format.
            return value;
        }

        // Dutch is the fallback for either language. When Dutch is already active, this second
        // lookup repeats the first one and misses again. Indexing Languages with "nl" cannot throw
        // here, because "nl" is one of the table's literal entries.
        return Languages["nl"].TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>
    /// Builds text by passing the translated template and the arguments to string.Format.
    /// string.Format formats numbers and dates with the current culture. For example, with "en"
    /// active and an en-US culture, Format("AverageSeverityFormat", 3.46) gives "Average severity
    /// 3.5", because {0:F1} rounds to one decimal. A template that refers to more arguments than it
    /// gets throws FormatException. "SectorAdviceSummaryFormat" uses {0} twice and also {1} and
    /// {2}, so it needs three arguments.
    /// </summary>
    public string Format(string key, params object?[] args)
    {
        // If neither table has the key, the key itself becomes the format string. The arguments
        // then do not appear in the result unless the key contains braces.
        return string.Format(Translate(key), args);
    }

    /// <summary>
    /// Maps any input, including null, to one of the two table codes. Only "en" in any casing gives
    /// "en", and every other input gives "nl". The method is static, so callers can normalize a
    /// stored or user-supplied code before passing it to SetLanguage or comparing it with
    /// LanguageCode. Regional codes are not split, so "en-US" becomes "nl".
    /// </summary>
    public static string NormalizeLanguageCode(string? languageCode)
    {
        return string.Equals(languageCode, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "nl";
    }

    /// <summary>
    /// Raises PropertyChanged for the given name. CallerMemberName fills in the caller's member
    /// name when no name is passed. SetLanguage passes both names explicitly because it is not
    /// itself the property that changed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // The null-conditional call skips raising when no handler is attached. Because the
        // delegate is read only once, a handler removed on another thread between the check and
        // the call cannot cause a null dereference.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
