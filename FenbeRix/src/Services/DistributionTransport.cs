/*
 * Wraps an HTTP handler and fails any request whose URI is not allowed before it reaches the inner
 * handler.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FenbeRix.Services;

internal sealed class DistributionTransport(HttpMessageHandler inner, bool allowLoopback, bool loopbackOnly = false)
    : DelegatingHandler(inner)
{
    private readonly bool _allowLoopback = allowLoopback;
    private readonly bool _loopbackOnly = loopbackOnly;

    /// <summary>
    /// Allowed means absolute, with no user info, and either HTTPS or plain HTTP to a loopback host
    /// when loopback is permitted.
    /// </summary>
    internal static bool Allows(Uri uri, bool allowLoopback) => uri is { IsAbsoluteUri: true, UserInfo.Length: 0 } &&
        (uri.Scheme == Uri.UriSchemeHttps || allowLoopback && uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // loopbackOnly also rejects non-loopback hosts, even over HTTPS.
        if (!Allows(request.RequestUri!, _allowLoopback) || _loopbackOnly && !request.RequestUri!.IsLoopback)
            return Task.FromException<HttpResponseMessage>(new HttpRequestException("HTTPS is required for distribution."));
        return base.SendAsync(request, cancellationToken);
    }
}
