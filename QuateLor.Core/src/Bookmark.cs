namespace QuateLor.Core;
/// <summary>
/// A saved page of one profile, as stored by IBookmarkRepository; FolderId is null outside a folder.
/// </summary>
public sealed record Bookmark(Guid Id, Guid ProfileId, string Url, string Title, Guid? FolderId, DateTimeOffset CreatedAt);
