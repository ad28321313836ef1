/*
 * Checks that AddressParser sorts address bar text into URL, search and blocked executable
 * results. A stub search provider is used so the expected search page can be rebuilt from the same
 * input and compared exactly.
 */
using QuateLor.Core;
using QuateLor.Security;

namespace QuateLor.Tests;

public class AddressParserTests
{
    private sealed class QuerySearch : ISearchProvider
    {
        public Uri BuildSearchUri(string query) => new("https://search.test/?q=" + Uri.EscapeDataString(query));
    }

    private readonly AddressParser parser = new(new QuerySearch());

    [Theory]
    [InlineData("  http://example.com/page?x=1 ", "http://example.com/page?x=1")]
    [InlineData("example.com", "https://example.com/")]
    [InlineData("localhost:5000/app", "https://localhost:5000/app")]
    public void UrlsAndHostsOpen(string input, string expected)
    {
        var result = parser.Parse(input);
        Assert.Equal(AddressKind.Url, result.Kind);
        Assert.Equal(expected, result.Uri!.ToString());
    }

    [Theory]
    [InlineData("weather in paris")]
    [InlineData("news")]
    [InlineData("ftp://example.com/file")]
    public void OtherInputBecomesASearch(string input)
    {
        var result = parser.Parse(input);
        Assert.Equal(AddressKind.Search, result.Kind);
        Assert.Equal(new QuerySearch().BuildSearchUri(input), result.Uri);
    }

    [Theory]
    [InlineData("https://downloads.example/tools/Setup.EXE", "Setup.EXE")]
    [InlineData("files.example/run.ps1?v=2", "run.ps1")]
    public void ExecutableTargetsAreBlockedWithTheirFileNamed(string input, string file)
    {
        var result = parser.Parse(input);
        Assert.Equal(AddressKind.BlockedExecutable, result.Kind);
        Assert.Contains(file, result.Reason);
    }
}
