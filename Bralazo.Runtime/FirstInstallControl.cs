using System;
using System.IO;
using System.Linq;
using Galnolio.Platform;
using Galnolio.Shared;
using KidTimeGuard.Win.Models;
using KidTimeGuard.Win.Storage;

namespace Bralazo.Runtime;

internal static partial class FirstInstallControl {
    /// <summary>
    /// The marker must match these bytes exactly, length included, to count as an interrupted
    /// install.
    /// </summary>
    static ReadOnlySpan<byte> IntentBytes => "galnolio-first-protected-install-v1\n"u8;

    internal static void PublishFreshRoot(
        string root,
        Action<string> populate,
        TimeProvider? clock = null,
        IShutdownAction? action = null,
        Action<string>? checkpoint = null)
    {
        // A full path keeps the existence checks and the final move on the same location.
        root = Path.GetFullPath(root);
        ServiceLayout.RejectReparsePoints(root);
        if (Directory.Exists(root) || File.Exists(root))
            throw new IOException("기존 보호 설정 폴더는 첫 설치로 덮어쓸 수 없습니다.");
        var parent = Path.GetDirectoryName(root)
            ?? throw new InvalidDataException("보호 설정 경로가 올바르지 않습니다.");
        ServiceLayout.RejectReparsePoints(parent);
        // A random sibling in the same parent, so publishing is a rename of one directory in
        // place.
        var preparing = Path.Combine(parent, ".galnolio-first-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(preparing);
        checkpoint?.Invoke("created");
        populate(preparing);
        checkpoint?.Invoke("populated");
        // Completion is not "fresh first install" plus "write marker". The
        // marker is the durable commit record: its withdrawn shutdown control
        // is either unreachable in an absent root or recoverable after any
        // interruption before the final directory exists.
        if (!TryInitializeFresh(
                preparing,
                true,
                clock,
                action,
                () => checkpoint?.Invoke("intent")))
            throw new InvalidDataException("첫 설치 제어 상태를 준비하지 못했습니다.");
        checkpoint?.Invoke("prepared");
        PublishPreparedRoot(parent, preparing, root, checkpoint);
        checkpoint?.Invoke("published");
    }

    /// <summary>
    /// Returns false unless either of two cases holds. The first is a fresh install whose root has
    /// no shutdown-control files. The second is a root holding only an exact intent marker left by
    /// an interrupted install.
    /// </summary>
    internal static bool TryInitializeFresh(
        string root,
        bool freshProtectedInstall,
        TimeProvider? clock = null,
        IShutdownAction? action = null,
        Action? afterIntentWritten = null) {
        ServiceLayout.RejectReparsePoints(root);
        var marker = Path.Combine(root, "shutdown-control.json.first-install");
        ServiceLayout.RejectReparsePoints(marker);
        var existing = Directory.EnumerateFileSystemEntries(root, "shutdown-control.json*").ToArray();
        bool interruptedMarker = existing.Length == 1 &&
            existing[0].Equals(marker, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(marker) && new FileInfo(marker).Length == IntentBytes.Length &&
            File.ReadAllBytes(marker).AsSpan().SequenceEqual(IntentBytes);
        if (existing.Length != 0 && !interruptedMarker || (!freshProtectedInstall && !interruptedMarker))
            return false;
        // The first installation may receive a service-control intent before
        // the Store begins a new job, so there are no pending WAL records.
        // Require the already-approved parent credential before withdrawing
        // to conservative service control; corrupt legacy protection should
        // remain untrusted and use ordinary authentication, not shutdown.
        _ = new AuthStore(root, clock).State
            ?? throw new InvalidDataException("First installation has no approved parent authentication.");
        // Loaded before the marker is written, so a load failure leaves no intent behind.
        var draft = new DraftStore(new PathProvider(root), clock).Load();
        ServiceLayout.RejectReparsePoints(marker);
        // CreateNew fails if the marker appeared meanwhile. Write-through and Flush(true) put the
        // intent on disk before the controller is initialized.
        if (!interruptedMarker) using (var file = new FileStream(
            marker, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
            file.Write(IntentBytes);
            file.Flush(true);
        }
        afterIntentWritten?.Invoke();
        // Nothing may actually shut down during installation: JournalOnlyAction throws on any
        // request.
        new ShutdownController(root, clock ?? TimeProvider.System, action ?? new JournalOnlyAction())
            .InitializeAwaitingFirstPolicy(draft.ActivationGraceSeconds);
        return true;
    }

    /// One rename makes the prepared folder the protected root: before it the root is absent, after it
    /// the root holds the complete first-install state, never anything in between.
    static void PublishPreparedRoot(string parent, string preparing, string root, Action<string>? checkpoint) {
        ServiceLayout.RejectReparsePoints(parent);
        ServiceLayout.RejectReparsePoints(preparing);
        ServiceLayout.RejectReparsePoints(root);
        checkpoint?.Invoke("publishing");
        Directory.Move(preparing, root);
    }

    sealed class JournalOnlyAction : IShutdownAction {
        public ShutdownResult Request()
            => throw new InvalidOperationException("Installation only initializes control intent.");
    }
}
