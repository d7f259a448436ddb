/*
 * Gives every model path HttpClient instances that share one lazily created SocketsHttpHandler, so
 * connections are pooled across clients. Each client wraps the handler in PreferHttp2Handler and
 * defaults to HTTP/2 with fallback allowed; disposeHandler is false, so disposing a client leaves
 * the shared handler usable.
 */
namespace QuareLia.Windows.LLM;

/// <summary>HTTP client setup shared by every model path.
///
/// One process-wide message handler, so outbound calls to the same hosts reuse pooled
/// connections instead of building a new connection for every request.</summary>
internal static class SharedHttp
{
    internal static readonly System.TimeSpan PooledConnectionIdleTimeout = System.TimeSpan.FromMinutes(5);
    /// <summary>
    /// The pool closes a connection after five idle minutes and retires any connection after
    /// fifteen minutes in use.
    /// </summary>
    internal static readonly System.TimeSpan PooledConnectionLifetime = System.TimeSpan.FromMinutes(15);

    internal static readonly System.TimeSpan KeepAlivePingDelay = System.TimeSpan.FromSeconds(30);

    /// <summary>
    /// HTTP/2 pings go out after thirty seconds of silence, and the connection is dropped if no
    /// reply arrives within ten seconds.
    /// </summary>
    internal static readonly System.TimeSpan KeepAlivePingTimeout = System.TimeSpan.FromSeconds(10);

    internal static System.Net.Http.HttpMessageHandler Handler => Shared.Value;

    internal static ConnectionWarmUp ConnectionWarm { get; } = new ConnectionWarmUp(null, null);

    internal static System.Net.Http.HttpClient CreateClient(System.TimeSpan? timeout = null)
        => CreateClient(Shared.Value, timeout);

    internal static System.Net.Http.HttpClient CreateClient(System.Net.Http.HttpMessageHandler handler, System.TimeSpan? timeout = null)
    {
        var client = new System.Net.Http.HttpClient(new PreferHttp2Handler(handler), disposeHandler: false)
        {
            DefaultRequestVersion = System.Net.HttpVersion.Version20,
            DefaultVersionPolicy = System.Net.Http.HttpVersionPolicy.RequestVersionOrLower,
        };
        // Null keeps HttpClient's default timeout.
        if (timeout != null) client.Timeout = timeout.Value;
        return client;
    }

    /// <summary>
    /// Concurrent first callers all receive the same handler.
    /// </summary>
    private static readonly System.Lazy<System.Net.Http.SocketsHttpHandler> Shared = new(CreateHandler, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Cookies are off, so no cookie state is shared among callers. Extra HTTP/2 connections open
    /// when one reaches its stream limit.
    /// </summary>
    internal static System.Net.Http.SocketsHttpHandler CreateHandler() => new()
    {
        PooledConnectionIdleTimeout = PooledConnectionIdleTimeout,
        PooledConnectionLifetime = PooledConnectionLifetime,
        KeepAlivePingDelay = KeepAlivePingDelay,
        KeepAlivePingTimeout = KeepAlivePingTimeout,
        KeepAlivePingPolicy = System.Net.Http.HttpKeepAlivePingPolicy.Always,
        EnableMultipleHttp2Connections = true,
        UseCookies = false,
    };

}
