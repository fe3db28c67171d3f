/*
 * Mutable, bindable counterparts of the car setup semantics types. An editor car holds its path,
 * its aliases as a single text and an observable list of rows. Each row raises PropertyChanged
 * through one shared SetField helper, but only when a value actually changes. Row defaults match
 * SetupSettingSemantics: Max 50, Step 1, "unknown" and "draft".
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SetupAdvisor.Models;

public sealed class CarSetupSemanticsEditorCar
{
    public string CarPath { get; set; } = "";
    public string AliasesText { get; set; } = "";
    /// <summary>
    /// Getter-only, so the collection instance stays fixed and rows are added or removed in place,
    /// which keeps observers of it attached.
    /// </summary>
    public ObservableCollection<CarSetupSemanticsEditorRow> Settings { get; } = [];

    public override string ToString()
    {
        // A blank or whitespace-only path shows as a placeholder label instead of empty text.
        return string.IsNullOrWhiteSpace(CarPath) ? "Nieuwe auto" : CarPath;
    }
}

public sealed class CarSetupSemanticsEditorRow : INotifyPropertyChanged
{
    private string _settingKey = "";
    private string _displayName = "";
    private double _min;
    private double _max = 50.0;
    private double _step = 1.0;
    private string _higherValueMeans = "unknown";
    private string _status = "draft";
    private string _note = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string SettingKey
    {
        get => _settingKey;
        set => SetField(ref _settingKey, value);
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    public double Min
    {
        get => _min;
        set => SetField(ref _min, value);
    }

    public double Max
    {
        get => _max;
        set => SetField(ref _max, value);
    }

    public double Step
    {
        get => _step;
        set => SetField(ref _step, value);
    }

    public string HigherValueMeans
    {
        get => _higherValueMeans;
        set => SetField(ref _higherValueMeans, value);
    }

    public string Status
    {
        get => _status;
        set => SetField(ref _status, value);
    }

    public string Note
    {
        get => _note;
        set => SetField(ref _note, value);
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Assigning an equal value is a no-op and raises no event; for doubles this uses
        // double.Equals, so NaN counts as equal to NaN.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // The property name comes from CallerMemberName, so each setter passes nothing and the
        // event names the calling property.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
