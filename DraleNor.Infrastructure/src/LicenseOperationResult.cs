/*
 * Immutable record pairing a success flag and message with a UsedCache flag that defaults to
 * false.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DraleNor.Infrastructure;

public sealed record LicenseOperationResult(
    bool Succeeded,
    string Message,
    bool UsedCache = false);
