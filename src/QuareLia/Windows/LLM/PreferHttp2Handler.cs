namespace QuareLia.Windows.LLM;

/// <summary>
/// Raises a request left at HTTP/1.1 under the
/// <see cref="System.Net.Http.HttpVersionPolicy.RequestVersionOrLower"/> policy to
/// <see cref="System.Net.HttpVersion.Version20"/>; the policy still lets the server
/// answer with a lower version.
/// </summary>
internal sealed class PreferHttp2Handler(System.Net.Http.HttpMessageHandler inner) : System.Net.Http.DelegatingHandler(inner)
{
    protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(
        System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
    {
        Prefer(request);
        // The send runs on the thread pool, so the caller's synchronization context is not
        // captured by the inner handler.
        return System.Threading.Tasks.Task.Run(() => base.SendAsync(request, cancellationToken), cancellationToken);
    }

    protected override System.Net.Http.HttpResponseMessage Send(System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
    {
        Prefer(request);
        return base.Send(request, cancellationToken);
    }

    internal static void Prefer(System.Net.Http.HttpRequestMessage request)
    {
        // Only a request at exactly HTTP/1.1 with a downgrade-allowing policy is raised; an
        // explicit exact or higher policy is respected.
        if (request.Version != System.Net.HttpVersion.Version11 || request.VersionPolicy != System.Net.Http.HttpVersionPolicy.RequestVersionOrLower) return;
        request.Version = System.Net.HttpVersion.Version20;
    }
}
