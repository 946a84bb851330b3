/*
 * Immutable bundle of the license key, email, product, device id and activation token.
 */
namespace DraleNor.Infrastructure;

using System.Text.Json;
using System.Text.Json.Serialization;
using DraleNor.Core.Abstractions;
using DraleNor.Core;

internal sealed record LicenseRequestCredentials(
    string LicenseKey,
    string Email,
    string Product,
    string DeviceId,
    string ActivationToken);
