namespace QuateLor.Core;
/// <summary>
/// One open tab as TabSession keeps it; IsPrivate is set for the Private profile.
/// </summary>
public sealed record BrowserTab(Guid Id, string Url, string Title, BrowserProfileKind Profile, bool IsPrivate);
