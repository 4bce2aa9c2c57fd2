/*
 * Three states a settings read can report: still reading, ready, or unavailable.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KidTimeGuard.Win.Services;
using KidTimeGuard.Win.Storage;
using Galnolio.Shared;

namespace KidTimeGuard.Win.UI;

internal enum SettingsReadState
{
    Reading,
    Ready,
    Unavailable
}
