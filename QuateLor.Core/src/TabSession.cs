/*
 * Holds an ordered in-memory tab list, the active tab and a stack of closed tabs. Adding,
 * duplicating or reopening makes the new tab active. Id lookups use Single, so an unknown id
 * throws.
 */
namespace QuateLor.Core;
public sealed class TabSession
{
    private readonly List<BrowserTab> tabs = [];
    private readonly Stack<BrowserTab> closed = [];
    public IReadOnlyList<BrowserTab> Tabs => tabs;
    public BrowserTab? Active { get; private set; }
    public BrowserTab Add(string url,BrowserProfileKind profile=BrowserProfileKind.Personal){var tab=new BrowserTab(Guid.NewGuid(),url,"New tab",profile,profile==BrowserProfileKind.Private);tabs.Add(tab);Active=tab;return tab;}
    public BrowserTab Duplicate(Guid id){var source=tabs.Single(x=>x.Id==id);var copy=source with{Id=Guid.NewGuid()};tabs.Insert(tabs.IndexOf(source)+1,copy);Active=copy;return copy;}
    public void Select(Guid id)=>Active=tabs.Single(x=>x.Id==id);
    /// <summary>
    /// The tab that moves into the closed tab's index becomes active, or the new last tab if the
    /// closed tab was at the end: closing index 2 of three tabs gives Min(2,1)=1.
    /// </summary>
    public void Close(Guid id){var tab=tabs.Single(x=>x.Id==id);var index=tabs.IndexOf(tab);tabs.Remove(tab);closed.Push(tab);if(Active?.Id==id)Active=tabs.Count==0?null:tabs[Math.Min(index,tabs.Count-1)];}
    /// <summary>
    /// The reopened tab gets a new id and is appended at the end.
    /// </summary>
    public BrowserTab? ReopenLastClosed(){if(!closed.TryPop(out var tab))return null;var copy=tab with{Id=Guid.NewGuid()};tabs.Add(copy);Active=copy;return copy;}
}
