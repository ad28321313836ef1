/*
 * Async bookmark storage: add a bookmark, list one profile's bookmarks, delete by id.
 */
namespace QuateLor.Core;
public interface IBookmarkRepository{Task AddAsync(Bookmark value,CancellationToken ct=default);Task<IReadOnlyList<Bookmark>> ListAsync(Guid profileId,CancellationToken ct=default);Task DeleteAsync(Guid id,CancellationToken ct=default);}
