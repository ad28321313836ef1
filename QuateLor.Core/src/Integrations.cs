/*
 * Seven client interfaces each inherit only the Status text and declare nothing of their own, so a
 * caller holding any of them can do nothing but read that string.
 */
namespace QuateLor.Core;
/// <summary>
/// Status has only a getter, so callers read it through these interfaces but can never set it.
/// </summary>
public interface IIntegrationStatus { string Status {get;} }
public interface ISiloIdClient : IIntegrationStatus { }
public interface ISiloDriveClient : IIntegrationStatus { }
public interface ITelsafenSearchProvider : IIntegrationStatus { }
public interface ISiloAiPageAssistant : IIntegrationStatus { }
public interface ISiloGatewayPolicyClient : IIntegrationStatus { }
public interface ISiloGridDeviceClient : IIntegrationStatus { }
public interface ISiloBlockchainAuditClient : IIntegrationStatus { }
/// <summary>
/// One object serves every listed client interface and always reports the same status text.
/// </summary>
public sealed class NotConnectedIntegrations : ISiloIdClient, IIntegrationStatus, ISiloDriveClient, ITelsafenSearchProvider, ISiloAiPageAssistant, ISiloGatewayPolicyClient, ISiloGridDeviceClient, ISiloBlockchainAuditClient { public string Status=>"Not Connected."; }
