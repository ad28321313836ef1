/*
 * Defines the permission kinds and decisions, plus the record that ties a decision to a profile,
 * origin, kind and update time.
 */
namespace QuateLor.Core;
public enum PermissionKind { Camera, Microphone, Geolocation, Notifications, Clipboard, MultipleDownloads, Popups }
public enum PermissionDecision { Ask, AllowOnce, AllowForSession, Block, AllowRemembered }
public sealed record PermissionRecord(Guid ProfileId, string Origin, PermissionKind Kind, PermissionDecision Decision, DateTimeOffset UpdatedAt);
