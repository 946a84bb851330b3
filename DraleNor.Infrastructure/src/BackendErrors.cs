/*
 * Turns a failed licensing server response into a message for the user. A non-blank server message
 * is used as is. Otherwise a known error code picks a fixed text. Only an unrecognised code lets
 * the HTTP status choose between the not-found, rate-limit, server-unavailable and generic texts,
 * and the generic text shows the numeric status.
 */
using System.Net;

namespace DraleNor.Infrastructure;

internal static class BackendErrors
{
    public static string Message(HttpStatusCode status, string code, string serverMessage)
    {
        // A message made only of whitespace counts as absent, so the code and status decide
        // instead.
        if (!string.IsNullOrWhiteSpace(serverMessage)) return serverMessage;
        // Code arms are tested before the status guards, so code "rate_limited" with status 500
        // gives the too-many-requests text, while an unknown code with status 503 reaches the >=
        // 500 arm.
        return code switch
        {
            "license_not_found" or "invalid_license" => "The DraleNor license is invalid.",
            "license_not_activated" => "The DraleNor license has not been activated.",
            "license_disabled" => "The DraleNor license has been disabled.",
            "license_expired" => "The DraleNor license has expired.",
            "license_revoked" or "revoked" => "The DraleNor license has been revoked.",
            "email_mismatch" => "The email address does not match this license.",
            "product_mismatch" => "This license is not valid for DraleNor.",
            "device_mismatch" => "This license is active on a different installation.",
            "device_limit" or "device_limit_reached" => "The DraleNor license device limit has been reached.",
            "rate_limited" => "Too many requests. Please try again later.",
            "invalid_request" => "The licensing server rejected the request.",
            _ when status == HttpStatusCode.NotFound => "The licensing endpoint or license was not found.",
            _ when status == HttpStatusCode.TooManyRequests => "Too many licensing requests. Please try again later.",
            _ when (int)status >= 500 => "The licensing server is temporarily unavailable.",
            _ => $"The licensing request failed with {(int)status}.",
        };
    }
}
