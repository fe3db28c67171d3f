/*
 * Lets the user edit the list of admin user IDs kept by the shared AdminAccessService. The
 * constructor loads the stored IDs into an observable collection that the XAML binds to through
 * DataContext. Add and remove change only that in-memory list; nothing is written until Save hands
 * the whole list back to the service. Property setters go through SetField, which raises
 * PropertyChanged only when a value actually changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using SetupAdvisor.Services;

namespace SetupAdvisor;

public partial class AdminAccessWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Loading and saving both go through this one shared instance.
    /// </summary>
    private readonly AdminAccessService _service = AdminAccessService.Current;
    private int _selectedAdminId;
    private string _newAdminIdText = string.Empty;

    public ObservableCollection<int> AdminIds { get; } = new();

    public AdminAccessWindow()
    {
        InitializeComponent();
        // Pointing DataContext at the window itself lets XAML bindings resolve AdminIds,
        // SelectedAdminId, NewAdminIdText and DatabasePath directly.
        DataContext = this;
        DatabasePath = _service.DatabasePath;
        foreach (var adminId in _service.LoadAdminIds())
        {
            AdminIds.Add(adminId);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string DatabasePath { get; }

    public int SelectedAdminId
    {
        get => _selectedAdminId;
        set => SetField(ref _selectedAdminId, value);
    }

    public string NewAdminIdText
    {
        get => _newAdminIdText;
        set => SetField(ref _newAdminIdText, value);
    }

    private void AddAdmin_Click(object sender, RoutedEventArgs e)
    {
        // The input is trimmed before parsing, so " 42 " is accepted. Text like "-5" parses but
        // fails the > 0 check and gets the same message.
        if (!int.TryParse(NewAdminIdText.Trim(), out var parsedAdminId) || parsedAdminId <= 0)
        {
            MessageBox.Show(this, "Vul een geldig iRacing User ID in.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A duplicate ID is not added again, but it is still selected below.
        if (!AdminIds.Contains(parsedAdminId))
        {
            AdminIds.Add(parsedAdminId);
        }

        NewAdminIdText = string.Empty;
        SelectedAdminId = parsedAdminId;
    }

    private void RemoveAdmin_Click(object sender, RoutedEventArgs e)
    {
        // The owner, whom the message calls the main admin, can never be removed through this window.
        if (SelectedAdminId == AdminAccessService.OwnerIracingUserId)
        {
            MessageBox.Show(this, "De hoofdadmin kan niet verwijderd worden.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // This skips 0, the initial value, which is never a valid ID because AddAdmin_Click
        // rejects anything at or below zero.
        if (SelectedAdminId > 0)
        {
            AdminIds.Remove(SelectedAdminId);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Removals and additions are only persisted here. Closing the window without saving
        // discards them.
        _service.SaveAdminIds(AdminIds);
        MessageBox.Show(this, "Adminlijst opgeslagen.", "SetupAdvisor", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Assigning an equal value is ignored, so the UI gets no redundant change notifications.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
