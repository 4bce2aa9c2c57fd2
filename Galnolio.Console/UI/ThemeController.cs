/*
 * Tracks the app's light, dark or system-following theme choice, remembers it in a small JSON
 * file, and switches the application's palette resource dictionary to match. The constructor loads
 * the saved choice and applies it at once. `Select` changes and saves it. `Attach` hooks one
 * window so that changes to the system theme are picked up while "System" is selected.
 * `UpdateFrame` styles a window's title bar and border from whichever palette is active, so it
 * must run after the palette swap, which `Apply` takes care of for the attached window.
 */
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace KidTimeGuard.Win.UI;

internal sealed class ThemeController : IDisposable
{
    private readonly string _preferenceFile;
    /// <summary>
    /// Set only when loading the preference file raised no error, including when the file is
    /// absent. A file that cannot be read or parsed is therefore never overwritten by `Select`.
    /// </summary>
    private bool _canSave;
    /// <summary>
    /// Null until the first `Apply`, so the first call always installs a palette. After that it
    /// holds the darkness last applied, so `Apply` can skip redundant swaps.
    /// </summary>
    private bool? _dark;
    private Window? _window;
    private HwndSource? _source;

    public static Choice<string>[] Choices { get; } =
    [
        new("시스템 설정", "System"),
        new("라이트", "Light"),
        new("다크", "Dark")
    ];

    public string Selection { get; private set; } = "System";

    public ThemeController(Storage.PathProvider paths)
    {
        _preferenceFile = Path.Combine(paths.Root, "ui-preferences.json");
        try
        {
            // A missing file, JSON `null`, or a theme outside the three names leaves `Selection`
            // at "System". For example, `{"Theme":"Blue"}` is ignored.
            if (File.Exists(_preferenceFile) && JsonSerializer.Deserialize<Preference>(File.ReadAllText(_preferenceFile))
                    is { Theme: "System" or "Light" or "Dark" } saved)
                Selection = saved.Theme;
            _canSave = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        // Runs even when loading failed, so a palette is always installed.
        Apply();
    }

    /// <summary>
    /// Returns false both for an unknown name, which changes nothing, and for a valid choice that
    /// was applied but could not be saved.
    /// </summary>
    public bool Select(string selection)
    {
        if (selection is not ("System" or "Light" or "Dark")) return false;
        Selection = selection;
        Apply();
        if (!_canSave) return false;
        // The JSON is written to a uniquely named sibling file first and then moved over the real
        // file, so an interrupted write does not leave a truncated preference behind.
        var temporaryFile = _preferenceFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryFile,
                JsonSerializer.Serialize(new Preference(selection)));
            File.Move(temporaryFile, _preferenceFile, true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            // Removes the temporary file only if the move did not consume it. Errors here are
            // swallowed so that they cannot replace the result already chosen.
            try { if (File.Exists(temporaryFile)) File.Delete(temporaryFile); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Attach(Window window)
    {
        _window = window;
        _source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
        _source?.AddHook(OnWindowMessage);
        UpdateFrame(window);
    }

    private void Apply()
    {
        var dark = Selection == "Dark" || (Selection == "System" && SystemUsesDarkTheme());
        if (_dark == dark) return;
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var next = new ResourceDictionary
        {
            Source = new Uri("/Galnolio.Console;component/UI/Palette." + (dark ? "Dark" : "Light") + ".xaml", UriKind.Relative)
        };
        // The current palette is found by its source path rather than by index. When none exists,
        // the new one goes first, so that dictionaries merged later win any key lookups over it.
        var currentPalette = dictionaries.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.Contains("UI/Palette.", StringComparison.Ordinal) == true);
        if (currentPalette is null) dictionaries.Insert(0, next);
        else dictionaries[dictionaries.IndexOf(currentPalette)] = next;
        _dark = dark;
        if (_window is not null) UpdateFrame(_window);
    }

    private nint OnWindowMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Only two message codes matter, and only while following the system. `Apply` is queued on
        // the dispatcher rather than run inside the hook, and the message is never marked handled.
        if (Selection == "System" && message is 0x001A or 0x031A && _window is not null)
            _window.Dispatcher.BeginInvoke(Apply);
        return 0;
    }

    private static bool SystemUsesDarkTheme()
    {
        try
        {
            using var personalize = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key, a non-integer value or any nonzero value counts as light. Only an
            // integer 0 means dark.
            return personalize?.GetValue("AppsUseLightTheme") is int value && value == 0;
        }
        catch (Exception error) when (error is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { return false; }
    }

    public void UpdateFrame(Window window)
    {
        // Skipped on builds below 22000, and skipped when the window has no handle yet, which is
        // why dialogs call it from `SourceInitialized`. The results of the DWM calls are not
        // checked.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        const int immersiveDarkMode = 20, borderColor = 35, captionColor = 36, roundedCorners = 33;
        int rounded = 2, dark = _dark == true ? 1 : 0;
        int background = ColorRef("WindowSurface"), text = ColorRef("Ink");
        DwmSetWindowAttribute(handle, roundedCorners, ref rounded, sizeof(int));
        DwmSetWindowAttribute(handle, immersiveDarkMode, ref dark, sizeof(int));
        DwmSetWindowAttribute(handle, borderColor, ref background, sizeof(int));
        DwmSetWindowAttribute(handle, captionColor, ref text, sizeof(int));
    }

    private static int ColorRef(string resourceKey)
    {
        var color = ((System.Windows.Media.SolidColorBrush)Application.Current.FindResource(resourceKey)).Color;
        // Packs the brush colour with red in the low byte. For example, R=0x10, G=0x20, B=0x30
        // gives 0x302010.
        return color.R | (color.G << 8) | (color.B << 16);
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Detaches the hook from the attached window and forgets it, so later `Apply` calls no longer
    /// touch a window frame.
    /// </summary>
    public void Dispose()
    {
        _source?.RemoveHook(OnWindowMessage);
        _source = null;
        _window = null;
    }

    private sealed record Preference(string Theme = "System");
}
