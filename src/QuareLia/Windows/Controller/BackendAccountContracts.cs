/*
 * Records carry token, subscription, user, legal-status, claim and device data exchanged with the
 * backend, and BackendException reports a failed call with an optional HTTP status.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuareLia.Windows.Controller;

internal sealed record BackendTokens(
    string UserId,
    string AccessToken,
    string AccessTokenExpiry,
    string RefreshToken,
    string RefreshTokenExpiry);

internal sealed record BackendSubscription(
    bool IsPro,
    string? Status,
    string? TrialEnd,
    bool? HasUsedTrial);

internal sealed record BackendUser(string Email, string FirstName, string LastName);

/// <summary>
/// JsonRequired makes deserialization throw when UpToDate is missing, instead of quietly reading it
/// as false.
/// </summary>
internal sealed record BackendLegalStatus([property: JsonRequired] bool UpToDate);
internal sealed record FreePopupClaim(string ClaimToken);

/// <summary>
/// With a status of 401 the message becomes "HTTP 401"; without one, null lets Exception supply its
/// default message.
/// </summary>
internal sealed class BackendException(HttpStatusCode? statusCode = null, Exception? innerException = null, bool isDeviceLimit = false)
    : Exception(statusCode is { } status ? $"HTTP {(int)status}" : null, innerException)
{
    internal HttpStatusCode? StatusCode { get; } = statusCode;
    internal bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;
    // Being init, this can be overridden in an object initializer after the constructor argument
    // is applied.
    internal bool IsDeviceLimit { get; init; } = isDeviceLimit;
}

internal sealed record SignInDevice(string InstallId, string Name, string Platform);
