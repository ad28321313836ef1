using QuateLor.Core;

namespace QuateLor.Security;

public enum AddressKind { Url, Search, BlockedExecutable }

/// <summary>
/// What the address bar asked for: Uri is the page to open (the search page for Search); Reason is
/// set only for BlockedExecutable.
/// </summary>
public sealed record AddressParseResult(AddressKind Kind, Uri? Uri, string? Reason);

/// <summary>
/// Reads trimmed address bar input: an absolute http(s) URL, or a host without spaces (it has a dot
/// or is localhost, with or without port and path) that gets https://, is a URL; a URL whose path
/// ends in an executable file is blocked; anything else becomes a search.
/// </summary>
public sealed class AddressParser(ISearchProvider searchProvider)
{
    private static readonly string[] ExecutableExtensions = [".exe", ".msi", ".bat", ".cmd", ".com", ".scr", ".ps1", ".vbs"];

    public AddressParseResult Parse(string input)
    {
        var text = input.Trim();
        var uri = WebUrl(text) ?? (ReadsAsHost(text) ? WebUrl("https://" + text) : null);
        if (uri is null) return new(AddressKind.Search, searchProvider.BuildSearchUri(text), null);
        var file = uri.Segments[^1];
        return ExecutableExtensions.Any(x => file.EndsWith(x, StringComparison.OrdinalIgnoreCase))
            ? new(AddressKind.BlockedExecutable, uri, "Blocked executable download: " + Uri.UnescapeDataString(file))
            : new(AddressKind.Url, uri, null);
    }

    private static Uri? WebUrl(string text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;

    private static bool ReadsAsHost(string text)
    {
        if (text.Any(char.IsWhiteSpace)) return false;
        var authority = text.Split('/', '?', '#')[0];
        var colon = authority.LastIndexOf(':');
        var host = colon < 0 ? authority : authority[..colon];
        return (colon < 0 || ushort.TryParse(authority[(colon + 1)..], out _))
            && (host.Contains('.') || host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            && Uri.CheckHostName(host) != UriHostNameType.Unknown;
    }
}
