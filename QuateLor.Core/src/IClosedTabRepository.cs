/*
 * Stores closed tabs and returns a profile's latest one, or null.
 */
namespace QuateLor.Core;
public interface IClosedTabRepository{Task AddAsync(ClosedTab value,CancellationToken ct=default);Task<ClosedTab?> PopLatestAsync(Guid profileId,CancellationToken ct=default);}
