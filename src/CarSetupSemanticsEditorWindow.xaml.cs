/*
 * Lets a user edit a per-car database of setup settings, where each car has a path, aliases and
 * rows that give a setting's range, step, what a higher value means, a status and a note. The
 * constructor copies the editable database from the shared service into observable editor objects
 * and selects the car that matches the loaded setup. Using the loaded setup or importing an HTML
 * setup export adds or merges rows for that car: raw entries are mapped to canonical keys by
 * substring matching on normalized text, and known snapshot fields add template rows. Saving
 * rebuilds a database object from the editor state, writes it locally, then publishes it through
 * the admin API service and reports a publish failure apart from the local save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using SetupAdvisor.Models;
using SetupAdvisor.Services;

namespace SetupAdvisor;

public partial class CarSetupSemanticsEditorWindow : System.Windows.Window, INotifyPropertyChanged
{
    /// <summary>
    /// Taken from the service's shared Current instance, so loading and saving go to the same
    /// database as the rest of the program that uses it.
    /// </summary>
    private readonly CarSetupSemanticsService _service = CarSetupSemanticsService.Current;
    private readonly SetupAdvisorAdminApiService _adminApiService = new();
    private readonly SetupHtmlImportService _setupHtmlImportService = new();
    /// <summary>
    /// Current setup and car path start from the constructor and are replaced by a successful HTML
    /// import; AddOrUpdateCurrentCar reads both and does nothing while either is missing.
    /// </summary>
    private SetupSnapshot? _currentSetup;
    private string? _currentCarPath;
    /// <summary>
    /// API base URL and user id are kept only to pass to PublishCarSetupDatabaseAsync when saving.
    /// </summary>
    private readonly string _apiBaseUrl;
    private readonly int _iracingUserId;
    private CarSetupSemanticsEditorCar? _selectedCar;
    private string _currentSetupText = "";
    /// <summary>
    /// Starts with a not-yet-published message; PublishDatabaseToApiAsync and the save failure path
    /// overwrite it.
    /// </summary>
    private string _publishStatusText = "Nog niet gepubliceerd.";

    public CarSetupSemanticsEditorWindow(string? currentCarPath, SetupSnapshot? currentSetup, string apiBaseUrl, int iracingUserId)
    {
        // InitializeComponent must run before DataContext is set and before the bound collections
        // and properties below are filled.
        InitializeComponent();
        // The setup's own CarPath takes priority, and the passed path is used only when there is
        // no setup or it has no path.
        _currentCarPath = currentSetup?.CarPath ?? currentCarPath;
        _currentSetup = currentSetup;
        _apiBaseUrl = apiBaseUrl;
        _iracingUserId = iracingUserId;
        // Bindings in the window's markup resolve against this window's public properties, so
        // Cars, SelectedCar and the status texts must raise PropertyChanged or be observable.
        DataContext = this;
        DatabasePath = _service.UserDatabasePath;
        CurrentSetupText = BuildCurrentSetupText(_currentCarPath, currentSetup);
        LoadDatabase(_currentCarPath);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Holds editor copies of every car; nothing is written back to the service until Save_Click
    /// rebuilds a database from this collection.
    /// </summary>
    public ObservableCollection<CarSetupSemanticsEditorCar> Cars { get; } = new();
    public string DatabasePath { get; }
    public string CurrentSetupText
    {
        get => _currentSetupText;
        set => SetField(ref _currentSetupText, value);
    }

    public string PublishStatusText
    {
        get => _publishStatusText;
        set => SetField(ref _publishStatusText, value);
    }

    public CarSetupSemanticsEditorCar? SelectedCar
    {
        get => _selectedCar;
        set => SetField(ref _selectedCar, value);
    }

    /// <summary>
    /// Copies each stored car into an editor object, sorted by CarPath, with its settings sorted by
    /// key, and joins the aliases into one comma-separated text that MatchesCar and Save_Click
    /// split again.
    /// </summary>
    private void LoadDatabase(string? currentCarPath)
    {
        var database = _service.LoadEditableDatabase();
        foreach (var car in database.Cars.OrderBy(item => item.CarPath))
        {
            var editorCar = new CarSetupSemanticsEditorCar
            {
                CarPath = car.CarPath,
                AliasesText = string.Join(", ", car.Aliases)
            };

            foreach (var (id, setting) in car.Settings.OrderBy(item => item.Key))
            {
                editorCar.Settings.Add(new CarSetupSemanticsEditorRow
                {
                    SettingKey = id,
                    DisplayName = setting.DisplayName,
                    Min = setting.Min,
                    Max = setting.Max,
                    Step = setting.Step,
                    HigherValueMeans = setting.HigherValueMeans,
                    Status = setting.Status,
                    Note = setting.Note
                });
            }

            Cars.Add(editorCar);
        }

        // Picks the car whose path or alias matches the current path; with no match it falls back
        // to the first car, and with an empty database SelectedCar stays null.
        SelectedCar = Cars.FirstOrDefault(car => MatchesCar(car, currentCarPath)) ?? Cars.FirstOrDefault();
    }

    private void AddCar_Click(object sender, RoutedEventArgs e)
    {
        // A car can only be added when a path is known and the setup holds at least one value;
        // otherwise the user is told to load a setup first.
        if (string.IsNullOrWhiteSpace(_currentCarPath) || _currentSetup is null || !_currentSetup.HasAnyValue)
        {
            MessageBox.Show(this, "Laad eerst een iRacing .ibt, live setup of setup export. Daarna kan de database de auto en setupvelden automatisch overnemen.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        AddOrUpdateCurrentCar(showMessage: true);
    }

    /// <summary>
    /// Adds the template rows that the selected car does not have yet, comparing keys without
    /// regard to case, so existing rows keep their values and pressing twice adds nothing the
    /// second time.
    /// </summary>
    private void AddTemplateSettings_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedCar is null)
        {
            return;
        }

        foreach (var row in BuildTemplateRows())
        {
            if (!SelectedCar.Settings.Any(existing => string.Equals(existing.SettingKey, row.SettingKey, StringComparison.OrdinalIgnoreCase)))
            {
                SelectedCar.Settings.Add(row);
            }
        }
    }

    /// <summary>
    /// Removes the selected car from the editor only after a Yes answer; the database on disk
    /// changes only on the next save.
    /// </summary>
    private void DeleteCar_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedCar is null)
        {
            return;
        }

        var selected = SelectedCar;
        var result = MessageBox.Show(this, $"Auto '{selected.CarPath}' verwijderen uit de setup database?", "SetupAdvisor", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        var index = Cars.IndexOf(selected);
        Cars.Remove(selected);
        // Selects the car that moved into the removed car's position, or the new last one. With
        // three cars, deleting index 2 leaves a count of 2, Clamp(2, 0, 1) gives 1, and the last
        // car is selected; deleting index 0 selects the new index 0.
        SelectedCar = Cars.Count == 0 ? null : Cars[Math.Clamp(index, 0, Cars.Count - 1)];
    }

    /// <summary>
    /// Lets the user pick an HTML setup export, parses it into a snapshot and, when it names a car
    /// and holds values, makes it the current setup and merges it into the database.
    /// </summary>
    private void ImportSetupExport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "iRacing setup export (*.htm;*.html)|*.htm;*.html|Alle bestanden (*.*)|*.*",
            InitialDirectory = ResolveIracingSetupsFolder()
        };

        // ShowDialog returns a nullable bool, so a cancel or a closed dialog (false or null) both
        // end here.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var snapshot = _setupHtmlImportService.Import(dialog.FileName);
            // An export with no car path or no values is reported and leaves the current setup
            // unchanged.
            if (string.IsNullOrWhiteSpace(snapshot.CarPath) || !snapshot.HasAnyValue)
            {
                MessageBox.Show(this, "In deze setup export is geen auto/setup gevonden.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The import replaces the setup given to the constructor, so later Add car clicks use
            // this snapshot.
            _currentSetup = snapshot;
            _currentCarPath = snapshot.CarPath;
            CurrentSetupText = BuildCurrentSetupText(_currentCarPath, snapshot) + " Bron: " + Path.GetFileName(dialog.FileName) + ".";
            AddOrUpdateCurrentCar(showMessage: true);
        }
        catch (Exception ex)
        {
            // Any error from parsing or merging is shown with its message; the current setup stays
            // as it was when Import throws.
            MessageBox.Show(this, ex.Message, "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Finds the editor car matching the current path by path or alias, or creates one whose path
    /// and only alias are the trimmed current path, selects it and merges the snapshot's rows into
    /// it.
    /// </summary>
    private void AddOrUpdateCurrentCar(bool showMessage)
    {
        if (string.IsNullOrWhiteSpace(_currentCarPath) || _currentSetup is null)
        {
            return;
        }

        var existing = Cars.FirstOrDefault(item => MatchesCar(item, _currentCarPath));
        var created = false;
        if (existing is null)
        {
            var alias = _currentCarPath.Trim();
            existing = new CarSetupSemanticsEditorCar
            {
                CarPath = alias,
                AliasesText = alias
            };
            Cars.Add(existing);
            created = true;
        }

        SelectedCar = existing;
        // Returns how many rows were added plus how many existing rows changed; the message below
        // uses it to tell apart a new car, an unchanged car and an updated car.
        var addedOrUpdatedCount = AddSetupRowsFromSnapshot(existing, _currentSetup);

        if (!showMessage)
        {
            return;
        }

        // A new car reports its total row count, and an existing car reports either that nothing
        // new was found or the count of added or updated rows.
        var message = created
            ? $"Auto {existing.CarPath} aangemaakt met {existing.Settings.Count} setupvelden."
            : addedOrUpdatedCount == 0
                ? $"Auto {existing.CarPath} stond al in de database. Er zijn geen nieuwe setupvelden gevonden."
                : $"Auto {existing.CarPath} bijgewerkt met {addedOrUpdatedCount} extra setupvelden.";

        MessageBox.Show(this, message + " Vul per setting in of hoger meer of minder effect betekent en klik daarna op Opslaan.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Builds the database from the editor, saves it locally, then publishes it. async void is the
    /// event-handler form here, so every exception has to be caught inside or it reaches the
    /// dispatcher.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var database = new CarSetupSemanticsDatabase
            {
                Version = 1,
                Cars = Cars
                    .Where(car => !string.IsNullOrWhiteSpace(car.CarPath))
                    .Select(car => new CarSetupSemantics
                    {
                        CarPath = car.CarPath.Trim(),
                        Aliases = car.AliasesText
                            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList(),
                        Settings = car.Settings
                            .Where(row => !string.IsNullOrWhiteSpace(row.SettingKey))
                            .GroupBy(row => row.SettingKey.Trim(), StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(
                                group => group.Key,
                                group =>
                                {
                                    // When a key occurs more than once, the last row in the
                                    // editor's order wins.
                                    var row = group.Last();
                                    return new SetupSettingSemantics
                                    {
                                        DisplayName = string.IsNullOrWhiteSpace(row.DisplayName) ? row.SettingKey.Trim() : row.DisplayName.Trim(),
                                        Min = row.Min,
                                        Max = row.Max,
                                        Step = Math.Max(0.01, row.Step),
                                        HigherValueMeans = NormalizeDirection(row.HigherValueMeans),
                                        Status = string.IsNullOrWhiteSpace(row.Status) ? "draft" : row.Status.Trim(),
                                        Note = row.Note.Trim()
                                    };
                                },
                                StringComparer.OrdinalIgnoreCase)
                    })
                    .ToList()
            };

            // The local save runs before publishing, so a failed publish still leaves the database
            // on disk; if this save throws, the outer catch reports it and nothing is published.
            _service.SaveDatabase(database);

            try
            {
                await PublishDatabaseToApiAsync(database);
                MessageBox.Show(this, "Auto setup database opgeslagen en naar de VPS gepubliceerd.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception publishError)
            {
                // A publish failure only sets the status text and warns; the local save is not
                // rolled back.
                PublishStatusText = "Publiceren mislukt.";
                MessageBox.Show(this, "Auto setup database lokaal opgeslagen, maar publiceren naar de VPS is niet gelukt: " + publishError.Message, "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Opslaan mislukt: " + ex.Message, "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenAdmins_Click(object sender, RoutedEventArgs e)
    {
        new AdminAccessWindow
        {
            Owner = this
        }.ShowDialog();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = Path.GetDirectoryName(DatabasePath);
        // Creates the folder first so Explorer opens an existing directory even before the first
        // save.
        Directory.CreateDirectory(folder!);
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = folder!,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Sets the status text before and after the API call; if the call throws, the second text is
    /// never set and Save_Click writes the failure text.
    /// </summary>
    private async Task PublishDatabaseToApiAsync(CarSetupSemanticsDatabase database)
    {
        PublishStatusText = "Publiceren naar VPS...";
        await _adminApiService.PublishCarSetupDatabaseAsync(_apiBaseUrl, _iracingUserId, database);
        PublishStatusText = "Gepubliceerd naar VPS.";
    }

    /// <summary>
    /// Builds the fixed template rows as new objects on each call, so callers can add them to a car
    /// or change them without affecting other calls. A row whose direction is unknown gets draft
    /// status and any other direction gets active status, through Row.
    /// </summary>
    private static IReadOnlyList<CarSetupSemanticsEditorRow> BuildTemplateRows()
    {
        return
        [
            Row("frontLsCompDamping", "front LS comp damping", 0, 50, 1, "unknown"),
            Row("frontHsCompDamping", "front HS comp damping", 0, 50, 1, "unknown"),
            Row("frontLsReboundDamping", "front LS rebound damping", 0, 50, 1, "unknown"),
            Row("frontHsReboundDamping", "front HS rebound damping", 0, 50, 1, "unknown"),
            Row("rearLsCompDamping", "rear LS comp damping", 0, 50, 1, "unknown"),
            Row("rearHsCompDamping", "rear HS comp damping", 0, 50, 1, "unknown"),
            Row("rearLsReboundDamping", "rear LS rebound damping", 0, 50, 1, "unknown"),
            Row("rearHsReboundDamping", "rear HS rebound damping", 0, 50, 1, "unknown"),
            Row("frontHeaveSpring", "front heave spring", 0, 999, 5, "unknown"),
            Row("frontHeavePerchOffset", "front heave perch offset", 0, 200, 1, "unknown"),
            Row("frontPushrodLength", "front pushrod length adj", 0, 200, 1, "unknown"),
            Row("frontArbSize", "front ARB size", 0, 100, 1, "unknown"),
            Row("frontArbSetting", "front ARB setting", 0, 20, 1, "unknown"),
            Row("rearArbSize", "rear ARB size", 0, 100, 1, "unknown"),
            Row("rearArbSetting", "rear ARB setting", 0, 20, 1, "unknown"),
            Row("frontBumpRubberGap", "front bump rubber gap", 0, 100, 1, "more_effect"),
            Row("rearBumpRubberGap", "rear bump rubber gap", 0, 100, 1, "more_effect"),
            Row("frontToeIn", "front toe-in", -20, 20, 1, "unknown"),
            Row("frontSpringRate", "front spring rate", 0, 999, 5, "unknown"),
            Row("rearSpringRate", "rear spring rate", 0, 999, 5, "unknown"),
            Row("frontRideHeight", "front ride height", 0, 200, 1, "unknown"),
            Row("rearRideHeight", "rear ride height", 0, 200, 1, "unknown"),
            Row("frontCamber", "front camber", -10, 10, 1, "unknown"),
            Row("rearCamber", "rear camber", -10, 10, 1, "unknown"),
            Row("rearToeIn", "rear toe-in", -20, 20, 1, "unknown"),
            Row("cornerWeight", "corner weight", 0, 10000, 10, "unknown"),
            Row("crossWeight", "cross weight", 0, 100, 1, "unknown"),
            Row("noseWeight", "nose weight", 0, 100, 1, "unknown"),
            Row("frontMasterCylinder", "front master cyl.", 0, 50, 1, "unknown"),
            Row("rearMasterCylinder", "rear master cyl.", 0, 50, 1, "unknown"),
            Row("brakeBias", "brake pressure bias", 0, 100, 1, "more_effect"),
            Row("absSetting", "ABS setting", 0, 20, 1, "unknown"),
            Row("tractionControl", "traction control", 0, 12, 1, "unknown"),
            Row("throttleShape", "throttle shape", 0, 12, 1, "unknown"),
            Row("diffPreload", "diff preload", 0, 500, 10, "more_effect"),
            Row("rearDriveSplit", "rear drive split", 0, 1, 0.01, "more_effect"),
            Row("rearDiffClutchPlates", "rear diff clutch plates", 0, 12, 1, "more_effect"),
            Row("rearDiffDriveRampAngle", "rear diff drive ramp angle", 0, 90, 5, "less_effect"),
            Row("rearDiffCoastRampAngle", "rear diff coast ramp angle", 0, 90, 5, "less_effect"),
            Row("rearWing", "rear wing", 0, 60, 1, "more_effect"),
            Row("centerFrontSplitterHeight", "center front splitter height", 0, 200, 1, "unknown")
        ];
    }

    /// <summary>
    /// Merges rows made from the snapshot's raw entries, followed by template rows for known fields
    /// present in it, into the car. Each row is added when its key is new (ignoring case) or merged
    /// into the row that has it. A key that appears in both sequences can therefore count once when
    /// added and again when the template row merges into it.
    /// </summary>
    private static int AddSetupRowsFromSnapshot(CarSetupSemanticsEditorCar car, SetupSnapshot setup)
    {
        var addedOrUpdatedCount = 0;

        foreach (var row in BuildRowsFromEntries(setup.Entries).Concat(BuildObservedKnownRows(setup)))
        {
            var existing = car.Settings.FirstOrDefault(item => string.Equals(item.SettingKey, row.SettingKey, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                car.Settings.Add(row);
                addedOrUpdatedCount++;
            }
            else if (MergeObservedSetupRow(existing, row))
            {
                // Existing rows that merged in new data count as well.
                addedOrUpdatedCount++;
            }
        }

        return addedOrUpdatedCount;
    }

    /// <summary>
    /// Fills gaps in an existing row from an observed one and returns whether anything changed.
    /// Only the note is overwritten outright; the other fields are taken only while the existing
    /// row still holds its default-looking value.
    /// </summary>
    private static bool MergeObservedSetupRow(CarSetupSemanticsEditorRow existing, CarSetupSemanticsEditorRow observed)
    {
        var changed = false;
        // A non-empty observed note that differs, ignoring case, replaces the existing note;
        // template rows carry an empty note, so they never change notes.
        if (!string.IsNullOrWhiteSpace(observed.Note) && !string.Equals(existing.Note, observed.Note, StringComparison.OrdinalIgnoreCase))
        {
            existing.Note = observed.Note;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(existing.DisplayName) && !string.IsNullOrWhiteSpace(observed.DisplayName))
        {
            existing.DisplayName = observed.DisplayName;
            changed = true;
        }

        // A range of exactly 0 to 50 with step 1 counts as not yet set, because InferRange returns
        // it when no number is found and it is a common template range. Such a row takes the
        // observed range only when that differs, for example 0/50/1 becoming the template camber
        // range of -10/10/1.
        if (existing.Min == 0 && existing.Max == 50 && existing.Step == 1 && (observed.Min != 0 || observed.Max != 50 || observed.Step != 1))
        {
            existing.Min = observed.Min;
            existing.Max = observed.Max;
            existing.Step = observed.Step;
            changed = true;
        }

        // The direction is only filled when unknown, and the status only moves away from draft, so
        // values a user has already chosen are kept.
        if (existing.HigherValueMeans.Equals("unknown", StringComparison.OrdinalIgnoreCase) && !observed.HigherValueMeans.Equals("unknown", StringComparison.OrdinalIgnoreCase))
        {
            existing.HigherValueMeans = observed.HigherValueMeans;
            changed = true;
        }

        if (existing.Status.Equals("draft", StringComparison.OrdinalIgnoreCase) && !observed.Status.Equals("draft", StringComparison.OrdinalIgnoreCase))
        {
            existing.Status = observed.Status;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Yields a fresh copy of the template row for each known field the snapshot has a value for.
    /// The copy keeps the merge from sharing one object between cars, and keys with no template row
    /// are skipped.
    /// </summary>
    private static IEnumerable<CarSetupSemanticsEditorRow> BuildObservedKnownRows(SetupSnapshot setup)
    {
        var templates = BuildTemplateRows().ToDictionary(row => row.SettingKey, StringComparer.OrdinalIgnoreCase);
        foreach (var key in KnownKeysPresentIn(setup))
        {
            if (templates.TryGetValue(key, out var template))
            {
                yield return CloneRow(template);
            }
        }
    }

    /// <summary>
    /// Yields the template key for each typed snapshot field that has a value; for paired corner
    /// fields, a value on either the left or the right side is enough.
    /// </summary>
    private static IEnumerable<string> KnownKeysPresentIn(SetupSnapshot setup)
    {
        if (setup.LeftFrontLowSpeedCompression.HasValue || setup.RightFrontLowSpeedCompression.HasValue) yield return "frontLsCompDamping";
        if (setup.LeftFrontHighSpeedCompression.HasValue || setup.RightFrontHighSpeedCompression.HasValue) yield return "frontHsCompDamping";
        if (setup.LeftFrontLowSpeedRebound.HasValue || setup.RightFrontLowSpeedRebound.HasValue) yield return "frontLsReboundDamping";
        if (setup.LeftFrontHighSpeedRebound.HasValue || setup.RightFrontHighSpeedRebound.HasValue) yield return "frontHsReboundDamping";
        if (setup.LeftRearLowSpeedCompression.HasValue || setup.RightRearLowSpeedCompression.HasValue) yield return "rearLsCompDamping";
        if (setup.LeftRearHighSpeedCompression.HasValue || setup.RightRearHighSpeedCompression.HasValue) yield return "rearHsCompDamping";
        if (setup.LeftRearLowSpeedRebound.HasValue || setup.RightRearLowSpeedRebound.HasValue) yield return "rearLsReboundDamping";
        if (setup.LeftRearHighSpeedRebound.HasValue || setup.RightRearHighSpeedRebound.HasValue) yield return "rearHsReboundDamping";
        if (setup.FrontArb.HasValue) yield return "frontArbSetting";
        if (setup.FrontArbDiameterMm.HasValue) yield return "frontArbSize";
        if (setup.RearArb.HasValue) yield return "rearArbSetting";
        if (setup.RearArbDiameterMm.HasValue) yield return "rearArbSize";
        if (setup.FrontToeInMm.HasValue) yield return "frontToeIn";
        if (setup.RearToeInMm.HasValue) yield return "rearToeIn";
        if (setup.LeftFrontCamberDeg.HasValue || setup.RightFrontCamberDeg.HasValue) yield return "frontCamber";
        if (setup.LeftRearCamberDeg.HasValue || setup.RightRearCamberDeg.HasValue) yield return "rearCamber";
        if (setup.LeftFrontRideHeightMm.HasValue || setup.RightFrontRideHeightMm.HasValue) yield return "frontRideHeight";
        if (setup.LeftRearRideHeightMm.HasValue || setup.RightRearRideHeightMm.HasValue) yield return "rearRideHeight";
        if (setup.BrakeBiasPercent.HasValue) yield return "brakeBias";
        if (setup.TractionControl.HasValue) yield return "tractionControl";
        if (setup.DiffPreloadNm.HasValue) yield return "diffPreload";
        if (setup.CenterDiffRearDriveSplit.HasValue) yield return "rearDriveSplit";
        if (setup.RearDiffClutchPlates.HasValue) yield return "rearDiffClutchPlates";
        if (setup.RearDiffDriveRampAngleDeg.HasValue) yield return "rearDiffDriveRampAngle";
        if (setup.RearDiffCoastRampAngleDeg.HasValue) yield return "rearDiffCoastRampAngle";
        if (setup.RearWingDegrees.HasValue) yield return "rearWing";
    }

    /// <summary>
    /// Turns each raw snapshot entry with a non-blank key into a row: range from the first number
    /// in its value text, direction from its name, key and display name canonicalized, and the raw
    /// value kept in the note.
    /// </summary>
    private static IEnumerable<CarSetupSemanticsEditorRow> BuildRowsFromEntries(IEnumerable<SetupSnapshotEntry> entries)
    {
        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                continue;
            }

            var (min, max, step) = InferRange(entry.ValueText);
            var direction = InferDirection(entry);
            var (settingKey, displayName) = CanonicalizeEntry(entry);

            yield return new CarSetupSemanticsEditorRow
            {
                SettingKey = settingKey,
                DisplayName = displayName,

                Min = min,
                Max = max,
                Step = step,
                HigherValueMeans = direction,
                Status = direction == "unknown" ? "draft" : "tested",
                Note = "Gevonden in iRacing setup: " + entry.ValueText
            };
        }
    }

    /// <summary>
    /// Maps a raw entry to a canonical key and display name by testing the normalized key and
    /// display name against keyword substrings in a fixed order; the first match wins, so earlier
    /// keywords take precedence. An entry with key "LeftFront" and name "LS comp damping"
    /// normalizes to "leftfrontlscompdamping" and gives frontLsCompDamping. Entries with no match
    /// keep their own key and name.
    /// </summary>
    private static (string SettingKey, string DisplayName) CanonicalizeEntry(SetupSnapshotEntry entry)
    {
        var text = Normalize(entry.Key + " " + entry.DisplayName);
        var front = text.Contains("front", StringComparison.OrdinalIgnoreCase);
        var rear = text.Contains("rear", StringComparison.OrdinalIgnoreCase);
        var leftFront = text.Contains("leftfront", StringComparison.OrdinalIgnoreCase);
        var rightFront = text.Contains("rightfront", StringComparison.OrdinalIgnoreCase);
        var leftRear = text.Contains("leftrear", StringComparison.OrdinalIgnoreCase);
        var rightRear = text.Contains("rightrear", StringComparison.OrdinalIgnoreCase);
        // "leftfront" and the other corner words already contain "front" or "rear", so these flags
        // add nothing beyond the plain words, but they show which corner forms are covered.
        var isFront = front || leftFront || rightFront;
        var isRear = rear || leftRear || rightRear;

        if (text.Contains("lowspeedcompressiondamping", StringComparison.OrdinalIgnoreCase) || text.Contains("lscompdamping", StringComparison.OrdinalIgnoreCase))
        {
            // For the per-side keywords, text that names neither front nor rear keeps the raw key
            // and name, and text that names both is treated as front.
            return isFront ? ("frontLsCompDamping", "front LS comp damping")
                : isRear ? ("rearLsCompDamping", "rear LS comp damping")
                : (entry.Key, entry.DisplayName);
        }

        if (text.Contains("highspeedcompressiondamping", StringComparison.OrdinalIgnoreCase) || text.Contains("hscompdamping", StringComparison.OrdinalIgnoreCase))
        {
            return isFront ? ("frontHsCompDamping", "front HS comp damping")
                : isRear ? ("rearHsCompDamping", "rear HS comp damping")
                : (entry.Key, entry.DisplayName);
        }

        if (text.Contains("lowspeedrebounddamping", StringComparison.OrdinalIgnoreCase) || text.Contains("lsrbddamping", StringComparison.OrdinalIgnoreCase))
        {
            return isFront ? ("frontLsReboundDamping", "front LS rebound damping")
                : isRear ? ("rearLsReboundDamping", "rear LS rebound damping")
                : (entry.Key, entry.DisplayName);
        }

        if (text.Contains("highspeedrebounddamping", StringComparison.OrdinalIgnoreCase) || text.Contains("hsrbddamping", StringComparison.OrdinalIgnoreCase))
        {
            return isFront ? ("frontHsReboundDamping", "front HS rebound damping")
                : isRear ? ("rearHsReboundDamping", "rear HS rebound damping")
                : (entry.Key, entry.DisplayName);
        }

        if (text.Contains("bumprubbergap", StringComparison.OrdinalIgnoreCase))
        {
            return isFront ? ("frontBumpRubberGap", "front bump rubber gap")
                : isRear ? ("rearBumpRubberGap", "rear bump rubber gap")
                : (entry.Key, entry.DisplayName);
        }

        if (text.Contains("rideheight", StringComparison.OrdinalIgnoreCase))
        {
            return isFront ? ("frontRideHeight", "front ride height")
                : isRear ? ("rearRideHeight", "rear ride height")
                : (entry.Key, entry.DisplayName);
        }

        if (text.Contains("springrate", StringComparison.OrdinalIgnoreCase))
        {
            return isFront ? ("frontSpringRate", "front spring rate")
                : isRear ? ("rearSpringRate", "rear spring rate")
                : (entry.Key, entry.DisplayName);
        }

        if (text.Contains("camber", StringComparison.OrdinalIgnoreCase))
        {
            return isFront ? ("frontCamber", "front camber")
                : isRear ? ("rearCamber", "rear camber")
                : (entry.Key, entry.DisplayName);
        }

        // A total toe value is always filed as front toe, and a plain toe value only when the text
        // names the front; rear toe is checked after that.
        if ((text.Contains("totaltoein", StringComparison.OrdinalIgnoreCase) || (isFront && text.Contains("toein", StringComparison.OrdinalIgnoreCase))))
        {
            return ("frontToeIn", "front toe-in");
        }

        if (isRear && text.Contains("toein", StringComparison.OrdinalIgnoreCase))
        {
            return ("rearToeIn", "rear toe-in");
        }

        if (text.Contains("arbblades", StringComparison.OrdinalIgnoreCase) || text.Contains("arbsetting", StringComparison.OrdinalIgnoreCase))
        {
            // ARB settings default to the front unless the text names the rear or contains "rarb".
            return !isRear && !text.Contains("rarb", StringComparison.OrdinalIgnoreCase) ? ("frontArbSetting", "front ARB setting") : ("rearArbSetting", "rear ARB setting");
        }

        if (text.Contains("rearwingangle", StringComparison.OrdinalIgnoreCase) || text.Contains("wingsetting", StringComparison.OrdinalIgnoreCase))
        {
            return ("rearWing", "rear wing");
        }

        if (text.Contains("brakepressurebias", StringComparison.OrdinalIgnoreCase))
        {
            return ("brakeBias", "brake pressure bias");
        }

        if (text.Contains("abssetting", StringComparison.OrdinalIgnoreCase))
        {
            return ("absSetting", "ABS setting");
        }

        if (text.Contains("tcsetting", StringComparison.OrdinalIgnoreCase) || text.Contains("tractioncontrol", StringComparison.OrdinalIgnoreCase))
        {
            return ("tractionControl", "traction control");
        }

        if (text.Contains("throttleshape", StringComparison.OrdinalIgnoreCase))
        {
            return ("throttleShape", "throttle shape");
        }

        if (text.Contains("diffpreload", StringComparison.OrdinalIgnoreCase))
        {
            return ("diffPreload", "diff preload");
        }

        if (text.Contains("reardrivesplit", StringComparison.OrdinalIgnoreCase) || text.Contains("reardrivebias", StringComparison.OrdinalIgnoreCase))
        {
            return ("rearDriveSplit", "rear drive split");
        }

        if (text.Contains("clutchplates", StringComparison.OrdinalIgnoreCase))
        {
            return ("rearDiffClutchPlates", "rear diff clutch plates");
        }

        if (text.Contains("driverampangle", StringComparison.OrdinalIgnoreCase) || text.Contains("powerrampangle", StringComparison.OrdinalIgnoreCase))
        {
            return ("rearDiffDriveRampAngle", "rear diff drive ramp angle");
        }

        if (text.Contains("coastrampangle", StringComparison.OrdinalIgnoreCase))
        {
            return ("rearDiffCoastRampAngle", "rear diff coast ramp angle");
        }
        // The friction-faces and weight-distribution keys produced here and below are not in the
        // template, so their rows start from InferRange and never get a template merge.
        if (text.Contains("frictionfaces", StringComparison.OrdinalIgnoreCase))
        {
            return ("diffFrictionFaces", "diff friction faces");
        }

        if (text.Contains("frontmastercyl", StringComparison.OrdinalIgnoreCase))
        {
            return ("frontMasterCylinder", "front master cyl.");
        }

        if (text.Contains("rearmastercyl", StringComparison.OrdinalIgnoreCase))
        {
            return ("rearMasterCylinder", "rear master cyl.");
        }

        if (text.Contains("crossweight", StringComparison.OrdinalIgnoreCase))
        {
            return ("crossWeight", "cross weight");
        }

        if (text.Contains("fwtDist", StringComparison.OrdinalIgnoreCase) || text.Contains("fwtdist", StringComparison.OrdinalIgnoreCase))
        {
            return ("frontWeightDistribution", "%F weight distribution");
        }

        if (text.Contains("centerfrontsplitterheight", StringComparison.OrdinalIgnoreCase))
        {
            return ("centerFrontSplitterHeight", "center front splitter height");
        }

        // Anything unmatched keeps the entry's own key and display name, so different cars can add
        // car-specific keys.
        return (entry.Key, entry.DisplayName);
    }

    /// <summary>
    /// Copies every field into a new row so the caller can change the copy without touching the
    /// template.
    /// </summary>
    private static CarSetupSemanticsEditorRow CloneRow(CarSetupSemanticsEditorRow row)
    {
        return new CarSetupSemanticsEditorRow
        {
            SettingKey = row.SettingKey,
            DisplayName = row.DisplayName,
            Min = row.Min,
            Max = row.Max,
            Step = row.Step,
            HigherValueMeans = row.HigherValueMeans,
            Status = row.Status,
            Note = row.Note
        };
    }
    /// <summary>
    /// Takes the first number in the value text, with commas read as decimal points, and derives a
    /// range of 1-step editor bounds around it. "72 N/mm" gives 72, so min 0 and max Max(50,
    /// Ceiling(144)) = 144. "-3,5 mm" becomes -3.5, which rounds to -4 (to even), giving min
    /// Min(-50, -8) = -50 and max 50. Text with no number gives 0/50/1.
    /// </summary>
    private static (int Min, int Max, int Step) InferRange(string valueText)
    {
        var match = Regex.Match(valueText.Replace(',', '.'), @"[+-]?\d+(?:\.\d+)?");
        if (!match.Success || !double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return (0, 50, 1);
        }

        var rounded = (int)Math.Round(value);
        var min = rounded < 0 ? Math.Min(-50, rounded * 2) : 0;
        var max = rounded <= 0 ? 50 : Math.Max(50, (int)Math.Ceiling(value * 2));
        return (min, max, 1);
    }

    /// <summary>
    /// Guesses what a higher value does from keywords in the normalized key and name. The
    /// ramp-angle words are tested first, so they yield less_effect; the listed words after them
    /// yield more_effect; everything else stays unknown.
    /// </summary>
    private static string InferDirection(SetupSnapshotEntry entry)
    {
        var text = Normalize(entry.Key + " " + entry.DisplayName);
        if (text.Contains("driverampangle", StringComparison.OrdinalIgnoreCase)
            || text.Contains("powerrampangle", StringComparison.OrdinalIgnoreCase)
            || text.Contains("coastrampangle", StringComparison.OrdinalIgnoreCase))
        {
            return "less_effect";
        }

        if (text.Contains("wing", StringComparison.OrdinalIgnoreCase)
            || text.Contains("diffpreload", StringComparison.OrdinalIgnoreCase)
            || text.Contains("difffrictionfaces", StringComparison.OrdinalIgnoreCase)
            || text.Contains("reardrivesplit", StringComparison.OrdinalIgnoreCase)
            || text.Contains("clutchplates", StringComparison.OrdinalIgnoreCase)
            || text.Contains("driverampangle", StringComparison.OrdinalIgnoreCase)
            || text.Contains("powerrampangle", StringComparison.OrdinalIgnoreCase)
            || text.Contains("coastrampangle", StringComparison.OrdinalIgnoreCase)
            || text.Contains("brakepressurebias", StringComparison.OrdinalIgnoreCase)
            || text.Contains("frontmastercyl", StringComparison.OrdinalIgnoreCase)
            || text.Contains("rearmastercyl", StringComparison.OrdinalIgnoreCase)
            || text.Contains("springrate", StringComparison.OrdinalIgnoreCase)
            || text.Contains("bumprubbergap", StringComparison.OrdinalIgnoreCase)
            || text.Contains("rideheight", StringComparison.OrdinalIgnoreCase)
            || text.Contains("arbsetting", StringComparison.OrdinalIgnoreCase)
            || text.Contains("arbrate", StringComparison.OrdinalIgnoreCase))
        {
            return "more_effect";
        }

        return "unknown";
    }

    /// <summary>
    /// Builds a template row with an empty note; a known direction makes it active, otherwise it
    /// stays draft.
    /// </summary>
    private static CarSetupSemanticsEditorRow Row(string key, string name, double min, double max, double step, string direction = "unknown")
    {
        return new CarSetupSemanticsEditorRow
        {
            SettingKey = key,
            DisplayName = name,
            Min = min,
            Max = max,
            Step = step,
            HigherValueMeans = direction,
            Status = direction == "unknown" ? "draft" : "active",
            Note = ""
        };
    }

    /// <summary>
    /// Compares the normalized current path with the car's path and each comma-separated alias, so
    /// case, spaces and punctuation are ignored; a blank current path never matches.
    /// </summary>
    private static bool MatchesCar(CarSetupSemanticsEditorCar car, string? currentCarPath)
    {
        if (string.IsNullOrWhiteSpace(currentCarPath))
        {
            return false;
        }

        var normalizedCurrent = Normalize(currentCarPath);
        return Normalize(car.CarPath) == normalizedCurrent
               || car.AliasesText.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                   .Any(alias => Normalize(alias) == normalizedCurrent);
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased with the invariant culture, so "Ab_Cd 12" and
    /// "abcd12" compare equal.
    /// </summary>
    private static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Keeps the input's own casing when it is one of the two known directions; anything else,
    /// including an empty value, becomes unknown.
    /// </summary>
    private static string NormalizeDirection(string value)
    {
        return value.Equals("more_effect", StringComparison.OrdinalIgnoreCase)
               || value.Equals("less_effect", StringComparison.OrdinalIgnoreCase)
            ? value
            : "unknown";
    }

    /// <summary>
    /// Describes the loaded car for the window: the count of raw setup entries when there are any,
    /// otherwise a note that only known values were found; with no path or no values it asks the
    /// user to load a setup.
    /// </summary>
    private static string BuildCurrentSetupText(string? currentCarPath, SetupSnapshot? currentSetup)
    {
        if (string.IsNullOrWhiteSpace(currentCarPath) || currentSetup is null || !currentSetup.HasAnyValue)
        {
            return "Geen auto/setup geladen. Laad eerst een .ibt of live setup om automatisch een auto toe te voegen.";
        }

        var rawCount = currentSetup.Entries.Count;
        var rawText = rawCount > 0 ? $"{rawCount} ruwe iRacing setupvelden gevonden." : "Bekende setupwaarden gevonden.";
        return $"Geladen auto: {currentCarPath}. {rawText}";
    }

    /// <summary>
    /// Chooses the start folder for the import dialog: a fixed folder when it exists, then a setups
    /// folder under the user's Documents, then Documents itself.
    /// </summary>
    private static string ResolveIracingSetupsFolder()
    {
        var desiredRoot = @"F:\MijnDocumenten\iRacing\setups";
        if (Directory.Exists(desiredRoot))
        {
            return desiredRoot;
        }

        var docsRoot = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var fallback = Path.Combine(docsRoot, "iRacing", "setups");
        return Directory.Exists(fallback) ? fallback : docsRoot;
    }

    /// <summary>
    /// Raises PropertyChanged only when the value actually changes, with the name of the calling
    /// property supplied by CallerMemberName, so setting the same value again does not refresh
    /// bindings.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
