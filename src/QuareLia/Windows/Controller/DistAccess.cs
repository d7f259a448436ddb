using System.Net;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Access to the distribution host that serves the model archives: requests carry this build's
/// access credentials (DEV_DIST_ACCESS_CLIENT_ID and DEV_DIST_ACCESS_CLIENT_SECRET) when it has them.
/// </summary>
internal static class DistAccess
{
    /// <summary>A client for the model downloads, with the access credentials as default headers.</summary>
    internal static HttpClient CreateClient()
    {
        var client = SharedHttp.CreateClient();
        if (BackendConfig.DistAccessClientId is { } id && BackendConfig.DistAccessClientSecret is { } secret)
        {
            client.DefaultRequestHeaders.Add("CF-Access-Client-Id", id);
            client.DefaultRequestHeaders.Add("CF-Access-Client-Secret", secret);
        }

        return client;
    }

    /// <summary>
    /// Whether the host turns this client away (401 or 403) at the manifest address. A host that
    /// cannot be reached does not refuse: the download itself reports that.
    /// </summary>
    internal static async Task<bool> HostRefusesAsync(Uri manifest, HttpClient client, CancellationToken token)
    {
        try
        {
            using var response = await client.GetAsync(manifest, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            return response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
        }
        catch (Exception exception) when (exception is HttpRequestException
            || exception is OperationCanceledException && !token.IsCancellationRequested)
        {
            return false;
        }
    }
}
