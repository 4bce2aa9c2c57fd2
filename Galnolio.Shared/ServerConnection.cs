/*
 * Immutable device-to-server link details, with an optional last-check time.
 */
using System;

namespace Galnolio.Shared;

public sealed record ServerConnection(
    string ServerUrl, string DeviceId, string DeviceToken,
    DateTimeOffset? LastCheckedAt = null,
    string ServerVersion = "");
