/*
 * Edits a fixed-width time mask ("__:__", or "__:__:__" with seconds) one keystroke, paste or
 * deletion at a time. Each edit returns the new text with a caret position. Digit slots are every
 * position except each third one, which holds a colon. Callers feed the returned display text back
 * into the next edit. Digits are placed and removed, but hour and minute ranges are not checked.
 */
using System.Linq;

namespace KidTimeGuard.Win.UI;

public static class TimeInputMask
{
    public static string Empty(bool seconds = false) => seconds ? "__:__:__" : "__:__";

    /// <summary>
    /// Slots are indices 0, 1, 3, 4 (and 6, 7 with seconds). Indices 2 and 5 are colons.
    /// </summary>
    public static bool IsSlot(int index, bool seconds = false) =>
        index >= 0 && index < Empty(seconds).Length && index % 3 != 2;

    /// <summary>
    /// May return the mask length, meaning past the last slot. For example, `NextSlot(2)` on
    /// "__:__" gives 3.
    /// </summary>
    public static int NextSlot(int index, bool seconds = false)
    {
        var length = Empty(seconds).Length;
        index = Math.Clamp(index, 0, length);
        while (index < length && !IsSlot(index, seconds)) index++;
        return index;
    }

    public static int PreviousSlot(int index, bool seconds = false)
    {
        // Starts one before the caret and returns -1 when no slot lies behind it. For example,
        // `PreviousSlot(3)` skips the colon at index 2 and gives 1.
        index = Math.Min(index - 1, Empty(seconds).Length - 1);
        while (index >= 0 && !IsSlot(index, seconds)) index--;
        return index;
    }

    /// <summary>
    /// A partly filled mask such as "1_:__" is returned unchanged, and only a mask with no digits
    /// becomes "".
    /// </summary>
    public static string Value(string display) =>
        display.Any(char.IsAsciiDigit) ? display : "";

    public static bool TryFormat(string? value, bool seconds, out string display)
    {
        display = Empty(seconds);
        if (string.IsNullOrEmpty(value)) return true;
        // With seconds, a five-character value is formatted as hours and minutes, then ":00" is
        // appended. For example, "09:30" becomes "09:30:00".
        if (seconds && value.Length == 5 && TryFormat(value, false, out var withoutSeconds))
        {
            display = withoutSeconds + ":00";
            return true;
        }
        // Accepts text already in mask form, with digits or underscores in the slots and colons
        // everywhere else.
        if (value.Length == display.Length && !value.Where((ch, index) =>
            IsSlot(index, seconds) ? ch is not ('_' or >= '0' and <= '9') : ch != ':').Any())
        {
            display = value;
            return true;
        }
        // Otherwise only a bare run of 4 or 6 digits is accepted, and it is spread across the
        // slots. For example, "0930" becomes "09:30".
        if (value.Length != (seconds ? 6 : 4) || !value.All(char.IsAsciiDigit)) return false;
        var characters = display.ToCharArray();
        var digit = 0;
        for (var index = 0; index < characters.Length; index++)
            if (IsSlot(index, seconds)) characters[index] = value[digit++];
        display = new string(characters);
        return true;
    }

    public static MaskEdit? Insert(
        string display, int start, int selectionLength, string input,
        bool seconds = false, bool paste = false)
    {
        if (paste)
        {
            input = input.Trim();
            if (input.Contains(':'))
            {
                // A pasted value containing a colon must form a complete time. Its digits then go
                // through the same slot filling as typed input.
                if (!TryFormat(input, seconds, out var formatted) || formatted.Contains('_'))
                    return null;
                input = new string(formatted.Where(char.IsAsciiDigit).ToArray());
            }
        }
        if (input.Length == 0 || !input.All(char.IsAsciiDigit)) return null;
        start = Math.Clamp(start, 0, display.Length);
        var slots = Enumerable.Range(start, display.Length - start)
            .Where(index => IsSlot(index, seconds)).ToArray();
        // Rejects input that has more digits than there are slots from the caret onward, instead
        // of truncating it.
        if (input.Length > slots.Length) return null;
        var characters = Clear(display, start, selectionLength, seconds);
        for (var index = 0; index < input.Length; index++) characters[slots[index]] = input[index];
        // Any selection is cleared first, then digits fill successive slots. For example, typing
        // "93" at 0 in "__:__" gives "93:__" with the caret at 3.
        return new(new string(characters), NextSlot(slots[input.Length - 1] + 1, seconds));
    }

    public static MaskEdit Delete(
        string display, int start, int selectionLength, bool backspace, bool seconds = false)
    {
        start = Math.Clamp(start, 0, display.Length);
        if (selectionLength > 0)
            return new(new string(Clear(display, start, selectionLength, seconds)), NextSlot(start, seconds));
        // Backspace blanks the slot behind the caret and Delete blanks the slot at or after it.
        // For example, a backspace at 3 in "12:34" gives "1_:34" with the caret at 1. With no slot
        // available, the text and caret are returned unchanged.
        var target = backspace ? PreviousSlot(start, seconds) : NextSlot(start, seconds);
        if (target < 0 || target >= display.Length) return new(display, start);
        var characters = display.ToCharArray();
        characters[target] = '_';
        return new(new string(characters), target);
    }

    private static char[] Clear(string display, int start, int length, bool seconds)
    {
        var characters = display.ToCharArray();
        for (var index = start; index < Math.Min(start + length, characters.Length); index++)
            if (IsSlot(index, seconds)) characters[index] = '_';
        return characters;
    }
}
