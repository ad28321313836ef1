/*
 * Snapshot of one open tab: its URL, its position and whether it is selected.
 */
namespace QuateLor.Core;
public sealed record SessionTab(string Url, int Position, bool IsSelected);
