/*
 * Holds one selectable row with an ID, a distinguished name and a display label for data binding;
 * only the selection flag can change, and it raises PropertyChanged so bound controls follow it.
 */
using System.ComponentModel;

namespace ConnectAudit.Desktop;

public sealed class OuSelectableRow : INotifyPropertyChanged
{
    private bool _isSelected;

    public OuSelectableRow(long id, string distinguishedName, string? displayName)
    {
        Id = id;
        DistinguishedName = distinguishedName ?? "";
        // A blank or whitespace display name falls back to the distinguished name, so the label is
        // never null; for example (5, "X", "  ") shows "X".
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? distinguishedName ?? "" : displayName!;
    }

    public long Id { get; }

    public string DistinguishedName { get; }

    public string DisplayName { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Equal assignments return early so no change event fires when nothing changed.
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
