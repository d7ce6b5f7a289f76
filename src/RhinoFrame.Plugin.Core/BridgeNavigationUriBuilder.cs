namespace RhinoFrame.Plugin.Core;

/// <summary>
/// Builds configured web app URIs carrying bridge launch values in a URL fragment.
/// </summary>
public static class BridgeNavigationUriBuilder
{
    /// <summary>
    /// Builds the WebView URI used inside the Rhino plugin.
    /// </summary>
    public static Uri BuildRhinoUri(Uri webAppUri, int bridgePort, string bridgeToken, RhinoBridgeTransport transport, long shellCacheKey)
    {
        // The transport is added only for Eto. With Http the fragment has no bridgeTransport key.
        var fragment = BuildFragment(bridgePort, bridgeToken, "rhino", transport == RhinoBridgeTransport.Eto ? "eto" : null);
        var builder = CreateBuilder(webAppUri, fragment);
        var existingQuery = builder.Query;
        // The Query getter keeps the leading '?', so it is stripped before appending. For example
        // "?a=1" with key 123 becomes "a=1&rfShell=123". With no query it becomes just
        // "rfShell=123".
        var separator = string.IsNullOrEmpty(existingQuery) ? string.Empty : existingQuery.TrimStart('?') + "&";
        builder.Query = $"{separator}rfShell={shellCacheKey}";
        return builder.Uri;
    }

    /// <summary>
    /// Builds the URI used when the web app is opened in an external browser.
    /// </summary>
    public static Uri BuildBrowserUri(Uri webAppUri, int bridgePort, string bridgeToken)
    {
        var fragment = BuildFragment(bridgePort, bridgeToken, "browser", bridgeTransport: null);
        return CreateBuilder(webAppUri, fragment).Uri;
    }

    private static UriBuilder CreateBuilder(Uri webAppUri, string fragment)
    {
        ArgumentNullException.ThrowIfNull(webAppUri);

        if (!webAppUri.IsAbsoluteUri
            || (webAppUri.Scheme != Uri.UriSchemeHttp && webAppUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Web app URI must be an absolute http or https URI.", nameof(webAppUri));
        }

        // Any fragment already on the web app URI is replaced. Fragments are not sent in HTTP
        // requests, so the port and token stay on the client side.
        return new UriBuilder(webAppUri)
        {
            Fragment = fragment,
        };
    }

    private static string BuildFragment(int bridgePort, string bridgeToken, string bridgeHost, string? bridgeTransport)
    {
        // Only valid TCP ports, 1 to 65535, are accepted.
        if (bridgePort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(bridgePort));
        }

        if (string.IsNullOrWhiteSpace(bridgeToken))
        {
            throw new ArgumentException("Bridge token is required.", nameof(bridgeToken));
        }

        // Only the token is escaped. The host and transport values are fixed literals from this
        // class.
        return $"bridgePort={bridgePort}&bridgeToken={Uri.EscapeDataString(bridgeToken)}&bridgeHost={bridgeHost}" +
            (bridgeTransport is null ? string.Empty : "&bridgeTransport=" + bridgeTransport);
    }
}

/// <summary>
/// How the web app inside Rhino reaches the local bridge.
/// </summary>
public enum RhinoBridgeTransport
{
    /// <summary>Plain HTTP requests to the loopback bridge.</summary>
    Http,

    /// <summary>Requests relayed through the Eto WebView's native messages.</summary>
    Eto,
}
