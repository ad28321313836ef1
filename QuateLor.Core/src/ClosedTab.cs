namespace QuateLor.Core;
/// <summary>
/// A closed tab of one profile, as stored by IClosedTabRepository.
/// </summary>
public sealed record ClosedTab(Guid Id, Guid ProfileId, string Url, string Title, DateTimeOffset ClosedAt);
