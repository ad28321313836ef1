/*
 * Saves and restores a profile's open tabs as a whole list of SessionTab snapshots.
 */
namespace QuateLor.Core;

public interface ISessionStore
{
    Task SaveAsync(Guid profileId,IReadOnlyList<SessionTab> tabs,CancellationToken ct=default);
    Task<IReadOnlyList<SessionTab>> RestoreAsync(Guid profileId,CancellationToken ct=default);
}
