namespace QuateLor.Core;
/// <summary>
/// Private makes TabSession.Add pass true as the tab's last constructor argument. Incognito (the
/// app's workspace) and Ephemeral (ProfileStoragePaths) are the same profile as Private.
/// </summary>
public enum BrowserProfileKind { Personal, Work, Private, Incognito = Private, Ephemeral = Private }
