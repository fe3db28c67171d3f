/*
 * Holds one setup symptom for data binding: its texts, whether it is active, and a severity from 1
 * to 5. Every setter goes through SetField, which raises PropertyChanged only when the value
 * really changes. A Severity change also raises SeverityText, whose label is translated again on
 * each read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SetupAdvisor.Models;
using SetupAdvisor.Services;

namespace SetupAdvisor;

public sealed class SetupSymptomViewModel : INotifyPropertyChanged
{
    private LocalizationService localization;

    private bool _isActive;
    private int _severity;
    private string _title;
    private string _description;
    private string _category;

    public SetupSymptomViewModel(
        SetupSymptomKey key,
        string title,
        string description,
        string category,
        LocalizationService localization)
    {
        this.localization = localization;
        // New symptoms start at severity 2 and inactive; these assignments bypass SetField, so no
        // events fire.
        _severity = 2;
        _title = title;
        _description = description;
        _category = category;
        Key = key;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public SetupSymptomKey Key { get; }

    public string Title
    {
        get => _title;
        private set => SetField(ref _title, value);
    }

    public string Description
    {
        get => _description;
        private set => SetField(ref _description, value);
    }

    public string Category
    {
        get => _category;
        private set => SetField(ref _category, value);
    }

    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    public int Severity
    {
        get => _severity;
        // Clamping happens before the comparison: setting 9 stores 5, and setting 7 while already
        // at 5 raises nothing.
        set => SetField(ref _severity, Math.Clamp(value, 1, 5));
    }

    public string SeverityText =>
        Severity switch
        {
            <= 1 => localization.Translate("Severity.Light"),
            2 => localization.Translate("Severity.Noticeable"),
            3 => localization.Translate("Severity.Clear"),
            4 => localization.Translate("Severity.Severe"),
            _ => localization.Translate("Severity.RaceBreaking")
        };

    public void UpdateText(string title, string description, string category)
    {
        Title = title;
        Description = description;
        Category = category;
        // Raised even though Severity is unchanged, so bindings read the translated label again.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeverityText)));
    }

    /// <summary>
    /// CallerMemberName supplies the calling property's name, which is also how a Severity change
    /// is detected.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (propertyName == nameof(Severity))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SeverityText)));
        return true;
    }
}
