/*
 * Record of a manual update's connection, request, receipt and attempt flag.
 */
using Galnolio.Shared;

namespace Bralazo.Runtime;

public sealed record ManualUpdateState(
    string? Connection = null,
    UpdateRequest? Request = null,
    UpdateReceipt? Receipt = null,
    bool Attempted = false);
