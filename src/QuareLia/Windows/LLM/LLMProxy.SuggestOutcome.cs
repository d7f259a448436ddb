using System.Net;
using System.Net.Http;
using System.Text.Json;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.LLM;

internal sealed partial class LLMProxy
{
    /// <summary>
    /// One suggestion call: held back while a cap is in force or the plan refuses the feature,
    /// sent with the session's token (refreshed and sent once more after a 401), and read into a
    /// reply. A failed round trip comes back as its <see cref="ServerFailure"/>; a call that was
    /// not made, or that the caller cancelled, as neither.
    /// </summary>
    internal async Task<(ProxyReply?, ServerFailure?)> SuggestOutcomeAsync(SuggestionRequest request, CancellationToken tokenValue)
    {
        // After an idle spell the connection is warmed while authorization runs.
        connectionWarm?.WarmIfIdle(new Uri(endpoint, ".."));
        lock (capLock)
        {
            if (cappedUntil is { } until && now() < until)
            {
                DevelopmentDiagnostics.Skipped("suggestion.quota", "capped", $"kind={cappedKind} resetsAt={until:O}");
                return (null, null);
            }
        }
        if (!await AuthorizeAsync(false, request.Type))
            return (null, null);
        var bearer = await token(false);
        if (bearer is null)
            return (null, null);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(tokenValue);
        deadline.CancelAfter(timeout);
        try
        {
            var (status, body) = await SendAsync(request, bearer, deadline.Token);
            if (status == HttpStatusCode.Unauthorized)
            {
                bearer = await token(true);
                if (bearer is null)
                    return (null, new ServerFailure.Http((int)status));
                (status, body) = await SendAsync(request, bearer, deadline.Token);
            }
            if (status == HttpStatusCode.TooManyRequests)
            {
                if (TryReadCap(body, out var cap) && cap is not null)
                {
                    lock (capLock)
                    {
                        cappedUntil = cap.ResetsAt;
                        cappedKind = cap.Kind;
                        capStore?.Save(userId, cap, freePlan?.Invoke() ?? false);
                        CapChanged?.Invoke(cap);
                    }
                }
                return (null, new ServerFailure.Http((int)status));
            }
            if (status == HttpStatusCode.PaymentRequired)
            {
                // The refusal carries the account's allowance, which the session takes over.
                if (ReadQuotaEnvelope(body) is { Quota: not null } envelope)
                    receiveQuota?.Invoke(envelope.Quota, envelope.SuggestionId!);
                return (null, new ServerFailure.Http((int)status));
            }
            if ((int)status is < 200 or > 299)
                return (null, new ServerFailure.Http((int)status));
            SuggestionResponse? response;
            try
            {
                response = JsonSerializer.Deserialize(body, SuggestionJsonContext.Default.SuggestionResponse);
            }
            catch (JsonException)
            {
                response = null;
            }
            if (response?.Choices is not { Length: > 0 } choices || choices[0]?.Message?.Content is not { } content)
                return (null, new ServerFailure.Undecodable());
            if (response.SuggestionId is { } id)
                HandedOut(id, bearer);
            // A result the account may no longer use is withheld; the sweep reports it discarded.
            if (!AllowsResult(response.SuggestionId))
                return (null, null);
            return (new ProxyReply(content, response.Usage, response.SuggestionId, response.WebsiteAnchor,
                response.WebsiteUnchanged ?? false, response.CompletionShape), null);
        }
        catch (OperationCanceledException) when (!tokenValue.IsCancellationRequested)
        {
            return (null, new ServerFailure.Timeout());
        }
        catch (OperationCanceledException)
        {
            return (null, null);
        }
        catch (HttpRequestException)
        {
            return (null, new ServerFailure.Network());
        }
    }

    private static QuotaEnvelope? ReadQuotaEnvelope(string body)
    {
        try
        {
            return JsonSerializer.Deserialize(body, SuggestionJsonContext.Default.QuotaEnvelope);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
