/*
 * Stores one permission decision per profile, origin and kind; get and delete take that triple,
 * while set takes a whole record.
 */
namespace QuateLor.Core;

public interface IPermissionRepository
{
    Task<PermissionDecision> GetAsync(Guid profileId,string origin,PermissionKind kind,CancellationToken ct=default);
    Task SetAsync(PermissionRecord value,CancellationToken ct=default);
    Task DeleteAsync(Guid profileId,string origin,PermissionKind kind,CancellationToken ct=default);
}
