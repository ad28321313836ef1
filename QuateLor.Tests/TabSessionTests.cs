/*
 * Drives TabSession through adding, duplicating, selecting, closing and reopening tabs. It checks
 * tab order, which tab is active, and the privacy flag that an Incognito profile sets.
 */
using QuateLor.Core;

namespace QuateLor.Tests;

public class TabSessionTests
{
    [Fact]
    public void AddDuplicateSelectCloseAndReopen()
    {
        var session = new TabSession();
        var first = session.Add("https://a.example/");
        var incognito = session.Add("https://b.example/", BrowserProfileKind.Incognito);
        Assert.True(incognito.IsPrivate);
        Assert.False(first.IsPrivate);

        // The copy is placed right after its source, keeps every field but the Id, and becomes
        // active.
        var copy = session.Duplicate(first.Id);
        Assert.Equal([first.Id, copy.Id, incognito.Id], session.Tabs.Select(x => x.Id));
        Assert.Equal(first with { Id = copy.Id }, copy);
        Assert.Same(copy, session.Active);

        session.Select(incognito.Id);
        Assert.Same(incognito, session.Active);
        // Closing a tab that is not active leaves the active tab unchanged.
        session.Close(copy.Id);
        Assert.Same(incognito, session.Active);

        // The reopened tab comes from the closed copy's URL. It gets a new Id, is appended at the
        // end and becomes active.
        var reopened = session.ReopenLastClosed();
        Assert.Equal("https://a.example/", reopened!.Url);
        Assert.NotEqual(copy.Id, reopened.Id);
        Assert.Same(reopened, session.Tabs[^1]);
        Assert.Same(reopened, session.Active);
    }

    /// <summary>
    /// The three closes cover each case: the next tab slides into the gap, no tab follows so the
    /// new last one is chosen, and no tab is left so Active is null.
    /// </summary>
    [Fact]
    public void ClosingTheActiveTabSelectsTheTabThatSlidIntoItsPlaceElseTheNewLast()
    {
        var session = new TabSession();
        var tabs = new[] { "1", "2", "3" }.Select(x => session.Add(x)).ToArray();
        session.Select(tabs[1].Id);
        session.Close(tabs[1].Id);
        Assert.Same(tabs[2], session.Active);
        session.Close(tabs[2].Id);
        Assert.Same(tabs[0], session.Active);
        session.Close(tabs[0].Id);
        Assert.Null(session.Active);
    }

    /// <summary>
    /// With no closed tab, reopening returns null and leaves the open tabs as they were.
    /// </summary>
    [Fact]
    public void ReopenWithNothingClosedGivesNull()
    {
        var session = new TabSession();
        session.Add("https://a.example/");
        Assert.Null(session.ReopenLastClosed());
        Assert.Single(session.Tabs);
    }
}
