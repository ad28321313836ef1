/*
 * Keeps string settings per profile by key; get may return null.
 */
namespace QuateLor.Core;
public interface ISettingsRepository{Task<string?> GetAsync(Guid profileId,string key,CancellationToken ct=default);Task SetAsync(Guid profileId,string key,string value,CancellationToken ct=default);}
