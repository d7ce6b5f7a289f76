namespace RhinoFrame.Plugin.Core;

/// <summary>
/// Where the RhinoFrame API is and the token its calls carry.
/// </summary>
/// <param name="BaseAddress">API base address; request paths are relative to it.</param>
/// <param name="AuthToken">Sent in the <c>x-rhinoframe-auth</c> header.</param>
public sealed record RhinoFrameApiOptions(Uri BaseAddress, string? AuthToken)
{
    /// <summary>The local RhinoFrame API address used when RHINOFRAME_API_URL is not set.</summary>
    public const string DefaultApiUrl = "http://localhost:8787/";

    /// <summary>
    /// Reads RHINOFRAME_API_URL and RHINOFRAME_API_TOKEN.
    /// </summary>
    public static RhinoFrameApiOptions FromEnvironment()
    {
        // A blank or whitespace variable falls back to DefaultApiUrl, and other values are
        // trimmed. A malformed URL throws UriFormatException from the Uri constructor. The token
        // is read as is and may be null.
        var url = Environment.GetEnvironmentVariable("RHINOFRAME_API_URL");
        return new RhinoFrameApiOptions(
            new Uri(string.IsNullOrWhiteSpace(url) ? DefaultApiUrl : url.Trim()),
            Environment.GetEnvironmentVariable("RHINOFRAME_API_TOKEN"));
    }
}
