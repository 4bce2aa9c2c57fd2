/*
 * Imports common framework namespaces for the whole project through global using directives, so
 * its other files need no using lines of their own, and declares one immutable record.
 */
global using System.Buffers.Binary;
global using System.Collections.ObjectModel;
global using System.Globalization;
global using System.IO.Pipes;
global using System.Net;
global using System.Net.Http.Json;
global using System.Runtime.CompilerServices;
global using System.Security.Cryptography;
global using System.Text;
global using System.Text.Encodings.Web;
global using System.Text.Json;
global using System.Text.RegularExpressions;

namespace Galnolio.Shared;

/// <summary>
/// Positional record, so two instances are equal when all four values match; GraceUntilUtc is the
/// only member declared as nullable.
/// </summary>
public sealed record BootSnapshot(bool Known, bool Bypassed, DateTimeOffset? GraceUntilUtc, string Kind);
