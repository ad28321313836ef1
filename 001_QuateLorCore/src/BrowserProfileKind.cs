namespace QuateLor.Core;
/// <summary>
/// Private makes TabSession.Add pass true as the tab's last constructor argument.
/// </summary>
public enum BrowserProfileKind { Personal, Work, Private }
