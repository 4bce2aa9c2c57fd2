/*
 * Reports whether removal needs a restart and whether unknown files were kept.
 */
namespace Bralazo.Runtime;

public sealed record InstalledPackageRemoval(
    bool PendingRestart, bool RetainedUnknownFiles);
