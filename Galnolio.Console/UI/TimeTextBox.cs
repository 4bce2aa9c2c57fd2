/*
 * A masked time entry box that keeps a bindable Value string and its displayed pattern in step.
 * Typed text, pastes, cuts and deletions are turned into MaskEdit results by TimeInputMask and
 * passed to Apply, while undo and redo go through Restore. Both end in Present, the one place in
 * the class that writes Text and Value. The _updating flag held during Present stops the
 * TextChanged and Value callbacks from feeding those writes back. Setting Value or IncludeSeconds
 * from outside reformats the display and clears both history lists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace KidTimeGuard.Win.UI;

/// <summary>
/// Result of a mask edit: the new display text and where the caret should land; Present clamps the
/// caret to the text length.
/// </summary>
public sealed record MaskEdit(string Text, int Caret);

public sealed class TimeTextBox : TextBox {
    /// <summary>
    /// Two-way by default, so a binding receives the value that Present publishes after each
    /// accepted edit without extra setup.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(TimeTextBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    /// <summary>
    /// Shares OnValueChanged with Value, so toggling seconds reformats the current value into the
    /// other pattern and drops the history.
    /// </summary>
    public static readonly DependencyProperty IncludeSecondsProperty =
        DependencyProperty.Register(nameof(IncludeSeconds), typeof(bool), typeof(TimeTextBox), new PropertyMetadata(false, OnValueChanged));

    /// <summary>
    /// Last text written by Present; edits are computed from it rather than from Text, which can
    /// briefly hold a change that has not been accepted yet.
    /// </summary>
    private string _display = "__:__";
    private bool _updating;
    /// <summary>
    /// Snapshots of text and selection, capped at 64 entries each by Remember.
    /// </summary>
    private readonly List<EditState> _undo = new();
    private readonly List<EditState> _redo = new();

    private sealed record EditState(string Text, int Start, int Length);

    public string Value {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool IncludeSeconds {
        get => (bool)GetValue(IncludeSecondsProperty);
        set => SetValue(IncludeSecondsProperty, value);
    }

    public TimeTextBox() {
        // The built-in undo is turned off so that only the _undo and _redo lists track history,
        // and IME composition and drag-drop are turned off so input arrives through the handlers
        // below.
        IsUndoEnabled = false;
        AllowDrop = false;
        InputMethod.SetIsInputMethodEnabled(this, false);
        TextChanged += OnDisplayChanged;
        DataObject.AddPastingHandler(this, OnPaste);
        // Each CanExecute sets Handled so the TextBox's own command state does not override these
        // answers; cut is offered only when the box is editable and has a selection.
        CommandBindings.Add(new(ApplicationCommands.Cut, OnCut, (_, args) => {
            args.CanExecute = CanEdit && SelectionLength > 0;
            args.Handled = true;
        }));
        CommandBindings.Add(new(ApplicationCommands.Undo, (_, args) => {
            Restore(_undo, _redo);
            args.Handled = true;
        }, (_, args) => {
            args.CanExecute = CanEdit && _undo.Count > 0;
            args.Handled = true;
        }));
        CommandBindings.Add(new(ApplicationCommands.Redo, (_, args) => {
            Restore(_redo, _undo);
            args.Handled = true;
        }, (_, args) => {
            args.CanExecute = CanEdit && _redo.Count > 0;
            args.Handled = true;
        }));
        ShowValue();
    }

    private bool CanEdit => IsEnabled && !IsReadOnly;

    /// <summary>
    /// Ignored while Present is writing, because Present sets Value itself and must not reset the
    /// display and history it has just produced.
    /// </summary>
    private static void OnValueChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args) {
        var box = (TimeTextBox)owner;
        if (!box._updating) {
            box.ShowValue();
        }
    }

    /// <summary>
    /// A value set from outside starts a fresh edit session: history is cleared and the caret goes
    /// to 0 without writing Value back.
    /// </summary>
    private void ShowValue() {
        TimeInputMask.TryFormat(Value, IncludeSeconds, out var display);
        _undo.Clear();
        _redo.Clear();
        Present(display, 0, 0, publish: false);
    }

    /// <summary>
    /// Text and Value are written with SetCurrentValue so existing bindings stay in place. The
    /// selection is clamped to the text: for "12:34" with start 9 and length 2, the caret becomes 5
    /// and the length becomes 0.
    /// </summary>
    private void Present(string text, int start, int length, bool publish) {
        _updating = true;
        try {
            _display = text;
            SetCurrentValue(TextProperty, text);
            var caret = Math.Clamp(start, 0, text.Length);
            Select(caret, Math.Clamp(length, 0, text.Length - caret));
            if (publish) {
                SetCurrentValue(ValueProperty, TimeInputMask.Value(text));
            }
        }
        finally {
            _updating = false;
        }
        // Asks WPF to re-query CanExecute so undo and redo availability follows the history lists
        // that just changed.
        CommandManager.InvalidateRequerySuggested();
    }

    private EditState Current() => new(_display, SelectionStart, SelectionLength);

    /// <summary>
    /// Drops the oldest snapshot before adding a new one once the list holds 64.
    /// </summary>
    private static void Remember(List<EditState> stack, EditState state) {
        if (stack.Count == 64) {
            stack.RemoveAt(0);
        }
        stack.Add(state);
    }

    /// <summary>
    /// An edit that only moves the caret leaves history alone. A real text change saves the prior
    /// state and clears redo, because redo entries no longer follow from the new text.
    /// </summary>
    private void Apply(MaskEdit? edit) {
        if (!CanEdit || edit is null) {
            return;
        }
        if (edit.Text != _display) {
            Remember(_undo, Current());
            _redo.Clear();
        }
        Present(edit.Text, edit.Caret, 0, publish: true);
    }

    /// <summary>
    /// Moves one step between the lists. The current state goes onto the opposite list so the step
    /// can be reversed, then the newest entry of from is shown with its saved selection and
    /// published.
    /// </summary>
    private void Restore(List<EditState> from, List<EditState> to) {
        if (!CanEdit || from.Count == 0) {
            return;
        }
        Remember(to, Current());
        var target = from[^1];
        from.RemoveAt(from.Count - 1);
        Present(target.Text, target.Start, target.Length, publish: true);
    }

    /// <summary>
    /// Input is marked handled so the TextBox never inserts raw characters; the mask decides the
    /// new text, and a null result leaves the display unchanged.
    /// </summary>
    protected override void OnPreviewTextInput(TextCompositionEventArgs args) {
        args.Handled = true;
        Apply(TimeInputMask.Insert(_display, SelectionStart, SelectionLength, args.Text, IncludeSeconds, false));
        base.OnPreviewTextInput(args);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs args) {
        var modifiers = Keyboard.Modifiers;
        if ((args.Key is Key.Back or Key.Delete) && !modifiers.HasFlag(ModifierKeys.Alt)) {
            var start = SelectionStart;
            var length = SelectionLength;
            // With Ctrl and no selection, the range is stretched to an end of the text. At caret
            // 3, Backspace removes positions 0 to 3; at caret 2 on a five-character display,
            // Delete removes the 3 characters from 2 onward.
            if (modifiers.HasFlag(ModifierKeys.Control) && length == 0) {
                if (args.Key == Key.Back) {
                    length = start;
                    start = 0;
                }
                else {
                    length = _display.Length - start;
                }
            }
            Apply(TimeInputMask.Delete(_display, start, length, args.Key == Key.Back, IncludeSeconds));
            args.Handled = true;
        }
        else if (modifiers == ModifierKeys.None && args.Key is Key.Left or Key.Right) {
            var slot = args.Key == Key.Left
                ? (SelectionLength > 0 ? SelectionStart :
                   Math.Max(0, TimeInputMask.PreviousSlot(SelectionStart, IncludeSeconds)))
                : (SelectionLength > 0 ? SelectionStart + SelectionLength :
                   TimeInputMask.NextSlot(SelectionStart + 1, IncludeSeconds));
            Select(slot, 0);
            args.Handled = true;
        }
        else if (args.Key == Key.Space) {
            args.Handled = true;
        }
        base.OnPreviewKeyDown(args);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs args) {
        base.OnGotKeyboardFocus(args);
        // An empty value puts the caret at the start for typing; otherwise the whole time is
        // selected so that typing replaces it.
        if (TimeInputMask.Value(_display).Length == 0) {
            Select(0, 0);
        }
        else {
            SelectAll();
        }
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs args) {
        // The first click into an unfocused box only focuses it and stops the click, so the
        // selection set by the focus handler is not replaced by a caret at the click point.
        if (!IsKeyboardFocusWithin) {
            Focus();
            args.Handled = true;
        }
        base.OnPreviewMouseLeftButtonDown(args);
    }

    private void OnPaste(object sender, DataObjectPastingEventArgs args) {
        // The default paste is cancelled, and the clipboard text goes through the mask with its
        // last flag set to true, unlike typed input.
        args.CancelCommand();
        if (args.SourceDataObject.GetData(DataFormats.UnicodeText) is string text) {
            Apply(TimeInputMask.Insert(_display, SelectionStart, SelectionLength, text, IncludeSeconds, true));
        }
    }

    private void OnCut(object sender, ExecutedRoutedEventArgs args) {
        args.Handled = true;
        if (!CanEdit || SelectionLength == 0) {
            return;
        }
        // If the clipboard cannot be written, the cut stops before deleting, so the selected text
        // stays in place.
        try {
            Clipboard.SetText(SelectedText);
        }
        catch (System.Runtime.InteropServices.ExternalException) {
            return;
        }
        Apply(TimeInputMask.Delete(_display, SelectionStart, SelectionLength, false, IncludeSeconds));
    }

    /// <summary>
    /// Handles Text changes that did not come through Present. An editable text that formats is
    /// taken as an edit at the current caret; anything else is reverted to _display.
    /// </summary>
    private void OnDisplayChanged(object sender, TextChangedEventArgs args) {
        if (_updating) {
            return;
        }
        if (CanEdit && TimeInputMask.TryFormat(Text, IncludeSeconds, out var display)) {
            Apply(new(display, Math.Min(CaretIndex, display.Length)));
        }
        else {
            Present(_display, Math.Min(CaretIndex, _display.Length), 0, false);
        }
    }
}
