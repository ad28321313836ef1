/*
 * Async history storage: add entries, list up to a limit per profile, and remove a profile's
 * entries before a cutoff time.
 */
namespace QuateLor.Core;
public interface IHistoryRepository{Task AddAsync(HistoryEntry value,CancellationToken ct=default);Task<IReadOnlyList<HistoryEntry>> ListAsync(Guid profileId,int limit,CancellationToken ct=default);Task DeleteBeforeAsync(Guid profileId,DateTimeOffset cutoff,CancellationToken ct=default);}
