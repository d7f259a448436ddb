// Stands in for the product's server on this machine: what the stand-in holds for its one user.
// It is not the real service and keeps nothing on disk.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuareLia.Stubs.Backend;

/// <summary>The stand-in's one user, the sign-ins, tokens and devices it issued, the plan and
/// Free meters, and what the app reported. The public switches may be set by a test or through
/// <c>POST /_stub/settings</c>. Every member locks <see cref="Gate"/>.</summary>
public sealed class StubState
{
    internal readonly Lock Gate = new();
    internal static readonly string[] Features = ["proactive", "completion", "correction", "rephrase"];

    public string UserId { get; } = "stub-user";
    public string Email { get; set; } = "user@example.com";
    public string FirstName { get; set; } = "Sam";
    public string LastName { get; set; } = "Stub";
    /// <summary>pro | trial | free | expired.</summary>
    public string Plan { get; set; } = "pro";
    /// <summary>How many installs may hold a session at once; null for no limit.</summary>
    public int? DeviceLimit { get; set; }
    public bool LegalUpToDate { get; set; } = true;
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);
    /// <summary>0 answers llm/suggestions normally; 401, 402 or 429 answers every call with that status.</summary>
    public int SuggestionStatus { get; set; }
    /// <summary>The 429 body: cap "daily" or "monthly", its reset (default: a day, or the period end) and code.</summary>
    public string Cap { get; set; } = "daily";
    public DateTimeOffset? CapResetsAt { get; set; }
    public string? CapCode { get; set; }
    /// <summary>The Free plan's monthly limit per feature, and what was used of it.</summary>
    public Dictionary<string, int> Limits { get; } = Features.ToDictionary(f => f, f => f == "completion" ? 50 : 20);
    public Dictionary<string, int> Used { get; } = Features.ToDictionary(f => f, _ => 0);

    readonly Dictionary<string, Login> logins = new();               // by code
    readonly Dictionary<string, DateTimeOffset> access = new();      // access token -> expiry
    readonly Dictionary<string, Session> sessions = new();           // refresh token -> session
    readonly List<JsonElement> suggestions = [], applied = [], events = [];
    readonly Dictionary<string, string> popupClaims = new();
    int revision = 1, entitlementRevision = 1, suggestionCount;
    string? limitEventId, triggerFeature, finalSuggestionId;
    DateTimeOffset? blockedAt;

    sealed record Login(string Challenge, string State, string? InstallId) { public bool Redeemed; }
    sealed record Session(string? InstallId, DateTimeOffset Expiry);

    internal static string Random() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>base64url(SHA-256(verifier)), the S256 challenge.</summary>
    internal static string Challenge(string verifier) => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal string BeginLogin(string challenge, string state, string? installId)
    {
        var code = Random();
        lock (Gate) logins[code] = new Login(challenge, state, installId);
        return code;
    }

    /// <summary>The code of a finished, unredeemed login whose challenge the verifier answers.</summary>
    internal string? Poll(string verifier)
    {
        var challenge = Challenge(verifier);
        lock (Gate) return logins.FirstOrDefault(p => !p.Value.Redeemed && p.Value.Challenge == challenge).Key;
    }

    /// <summary>Redeems a code once against its challenge. Null with a status when refused.</summary>
    internal (int Status, object? Tokens) Exchange(string? code, string? verifier, string? installId)
    {
        lock (Gate)
        {
            if (code is null || verifier is null || !logins.TryGetValue(code, out var login) || login.Redeemed
                || login.Challenge != Challenge(verifier))
                return (400, null);
            var devices = sessions.Values.Select(s => s.InstallId).OfType<string>().ToHashSet();
            if (DeviceLimit is { } limit && installId is not null && !devices.Contains(installId) && devices.Count >= limit)
                return (409, null);
            login.Redeemed = true;
            return (200, Issue(installId ?? login.InstallId));
        }
    }

    internal bool Connected(string verifier)
    {
        var challenge = Challenge(verifier);
        lock (Gate) return logins.Values.Any(l => l.Redeemed && l.Challenge == challenge);
    }

    object Issue(string? installId)
    {
        string accessToken = Random(), refreshToken = Random();
        var accessExpiry = DateTimeOffset.UtcNow + AccessTokenLifetime;
        var refreshExpiry = DateTimeOffset.UtcNow.AddDays(30);
        access[accessToken] = accessExpiry;
        sessions[refreshToken] = new Session(installId, refreshExpiry);
        return new { userId = UserId, accessToken, accessTokenExpiry = accessExpiry.ToString("O"), refreshToken, refreshTokenExpiry = refreshExpiry.ToString("O") };
    }

    /// <summary>Rotates a live refresh token; null when it is unknown or expired.</summary>
    internal object? Refresh(string? refreshToken)
    {
        lock (Gate)
        {
            if (refreshToken is null || !sessions.Remove(refreshToken, out var session) || session.Expiry < DateTimeOffset.UtcNow) return null;
            return Issue(session.InstallId);
        }
    }

    internal bool Authorized(string? bearer)
    {
        lock (Gate) return bearer is not null && access.TryGetValue(bearer, out var expiry) && expiry > DateTimeOffset.UtcNow;
    }

    internal void Logout(string? refreshToken, string bearer)
    {
        lock (Gate) { if (refreshToken is not null) sessions.Remove(refreshToken); access.Remove(bearer); }
    }

    /// <summary>Deletes the account: every session ends. The meters start over.</summary>
    internal bool Delete(string? confirmEmail)
    {
        lock (Gate)
        {
            if (!string.Equals(confirmEmail, Email, StringComparison.OrdinalIgnoreCase)) return false;
            access.Clear(); sessions.Clear(); logins.Clear();
            foreach (var f in Features) Used[f] = 0;
            return true;
        }
    }

    /// <summary>Every access token issued so far is expired; refresh tokens stay good.</summary>
    public void ExpireAccessTokens()
    {
        lock (Gate) foreach (var token in access.Keys.ToList()) access[token] = DateTimeOffset.UtcNow.AddSeconds(-1);
    }

    public IReadOnlyList<string> Devices { get { lock (Gate) return [.. sessions.Values.Select(s => s.InstallId).OfType<string>().Distinct()]; } }

    internal object Subscription()
    {
        lock (Gate) return Plan switch
        {
            "pro" => new { isPro = true, status = (string?)"ACTIVE", trialEnd = (string?)null, hasUsedTrial = true },
            "trial" => new { isPro = true, status = (string?)"TRIALING", trialEnd = (string?)DateTimeOffset.UtcNow.AddDays(7).ToString("O"), hasUsedTrial = true },
            "expired" => new { isPro = false, status = (string?)"CANCELED", trialEnd = (string?)null, hasUsedTrial = true },
            _ => new { isPro = false, status = (string?)null, trialEnd = (string?)null, hasUsedTrial = false },
        };
    }

    bool Paused(string feature) => Plan == "free" && Used[feature] >= Limits[feature];
    bool Blocked => Features.All(Paused);

    /// <summary>The allowance in the app's FreeQuota shape.</summary>
    internal object Quota()
    {
        lock (Gate)
        {
            var now = DateTimeOffset.UtcNow;
            var start = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
            var free = Plan == "free";
            return new
            {
                accountId = UserId,
                plan = Plan == "trial" ? "pro" : Plan,
                canGenerate = Plan is "pro" or "trial" || free && !Blocked,
                reason = free && Blocked ? "FREE_MONTHLY_LIMIT_REACHED" : Plan == "expired" ? "NO_ENTITLEMENT" : null,
                policyVersion = "stub-1",
                periodId = start.ToString("yyyy-MM"),
                periodStart = start,
                periodEnd = start.AddMonths(1),
                serverTime = now,
                features = Features.ToDictionary(f => f, f => new { limit = Limits[f], used = Used[f], remaining = Math.Max(0, Limits[f] - Used[f]), paused = Paused(f) }),
                blocked = free && Blocked,
                scope = "account",
                triggerFeature,
                blockedAt = free && Blocked ? blockedAt : null,
                revision,
                entitlementRevision,
                limitEventId = free ? limitEventId : null,
                finalSuggestionId = free && Blocked ? finalSuggestionId : null,
            };
        }
    }

    /// <summary>Issues a claim for the named limit event, or takes back the claim given for it.</summary>
    internal string? Popup(string? id, string? claimToken)
    {
        lock (Gate)
        {
            if (id is null || id != limitEventId) return null;
            if (claimToken is null) return popupClaims[id] = Random();
            return popupClaims.GetValueOrDefault(id) == claimToken ? claimToken : null;
        }
    }

    /// <summary>Whether a suggestion of this feature may be generated on the current plan.</summary>
    internal bool MayGenerate(string feature)
    {
        lock (Gate) return Plan is "pro" or "trial" || Plan == "free" && !Paused(feature);
    }

    /// <summary>Counts one delivered suggestion; on Free the last unit opens a limit event.</summary>
    internal string Delivered(string feature, JsonElement request)
    {
        lock (Gate)
        {
            var id = $"sug-{++suggestionCount}";
            suggestions.Add(request.Clone());
            if (Plan != "free") return id;
            Used[feature]++;
            revision++;
            if (Paused(feature))
            {
                limitEventId = $"limit-{revision}";
                triggerFeature = feature;
                if (Blocked) { blockedAt = DateTimeOffset.UtcNow; finalSuggestionId = id; }
            }
            return id;
        }
    }

    internal void Applied(JsonElement body) { lock (Gate) applied.Add(body.Clone()); }
    internal void Event(JsonElement body) { lock (Gate) events.Add(body.Clone()); }

    internal object Log()
    {
        lock (Gate) return new { suggestions = suggestions.ToList(), applied = applied.ToList(), events = events.ToList(), devices = Devices };
    }

    /// <summary>Applies the fields a control call names; a plan change counts as a new entitlement.</summary>
    internal void Apply(Settings s)
    {
        lock (Gate)
        {
            if (s.Plan is { } plan && plan != Plan) { Plan = plan; entitlementRevision++; }
            if (s.DeviceLimit is { } limit) DeviceLimit = limit > 0 ? limit : null;
            if (s.LegalUpToDate is { } legal) LegalUpToDate = legal;
            if (s.SuggestionStatus is { } status) SuggestionStatus = status;
            if (s.Cap is { } cap) Cap = cap;
            if (s.ResetsAt is { } resets) CapResetsAt = resets;
            if (s.Code is { } code) CapCode = code.Length == 0 ? null : code;
            if (s.AccessTokenSeconds is { } seconds) AccessTokenLifetime = TimeSpan.FromSeconds(seconds);
            foreach (var (f, n) in s.Limits ?? []) if (Limits.ContainsKey(f)) Limits[f] = n;
            foreach (var (f, n) in s.Used ?? []) if (Used.ContainsKey(f)) Used[f] = n;
            revision++;
        }
    }

    internal sealed record Settings(string? Plan = null, int? DeviceLimit = null, bool? LegalUpToDate = null, int? SuggestionStatus = null,
        string? Cap = null, DateTimeOffset? ResetsAt = null, string? Code = null, int? AccessTokenSeconds = null,
        Dictionary<string, int>? Limits = null, Dictionary<string, int>? Used = null);
}
