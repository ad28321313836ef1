namespace QuateLor.Core;
/// <summary>
/// One visit of one profile, as stored by IHistoryRepository.
/// </summary>
public sealed record HistoryEntry(Guid Id, Guid ProfileId, string Url, string Title, DateTimeOffset VisitedAt);
