/*
 * Backs the form for one dated allow-or-block exception. It detects edits by comparing a text
 * snapshot of the inputs with a baseline taken at construction and at each Load.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.UI;

internal sealed class DateExceptionEditor : INotifyPropertyChanged
{
    private readonly Func<string> _newDate;
    private string _date;
    /// <summary>
    /// Field initializers have already run, so Snapshot sees the empty name and the default flags
    /// here.
    /// </summary>
    public DateExceptionEditor(Func<string>? newDate = null) { _newDate = newDate ?? (() => DateTime.Today.ToString("yyyy-MM-dd")); _date = _newDate(); _baseline = Snapshot(); }
    public Guid? EditingId { get; private set; }
    public string Date { get => _date; set { _date = value; Changed(nameof(Date)); } }
    public string Name { get => _name; set { _name = value; Changed(nameof(Name)); } }
    public bool Allow { get => _allow; set { _allow = value; Changed(nameof(Allow)); } }
    public bool Enabled { get => _enabled; set { _enabled = value; Changed(nameof(Enabled)); } }
    public string Message { get => _message; set { _message = value; PropertyChanged?.Invoke(this, new(nameof(Message))); } }
    public string Title => EditingId is null ? "날짜 예외 등록" : "날짜 예외 수정";
    /// <summary>
    /// Editing a value and then restoring it makes this false again.
    /// </summary>
    public bool HasChanges => Snapshot() != _baseline;
    public DateException Build() => new() { Id = EditingId ?? Guid.NewGuid(), Date = Date, Name = string.IsNullOrWhiteSpace(Name) ? $"{Date} {(Allow ? "허용" : "차단")}" : Name.Trim(), Allow = Allow, Enabled = Enabled };
    /// <summary>
    /// A null item starts a new allowed, enabled exception on the date from the supplied date
    /// function.
    /// </summary>
    public void Load(DateException? item) { EditingId = item?.Id; _date = item?.Date ?? _newDate(); _name = item?.Name ?? ""; _allow = item?.Allow ?? true; _enabled = item?.Enabled ?? true; _baseline = Snapshot(); Message = ""; PropertyChanged?.Invoke(this, new(null)); }
    private string _name = "", _message = "", _baseline = "";
    private bool _allow = true, _enabled = true;
    private string Snapshot() => _date + "\n" + _name + "\n" + _allow + "\n" + _enabled;
    /// <summary>
    /// Each input change also refreshes HasChanges; Message is set outside this path and is not
    /// part of the snapshot.
    /// </summary>
    private void Changed([CallerMemberName] string? property = null) { PropertyChanged?.Invoke(this, new(property)); PropertyChanged?.Invoke(this, new(nameof(HasChanges))); }
    public event PropertyChangedEventHandler? PropertyChanged;
}
