namespace QuateLor.Core;
public interface IIntegrationStatus { string Status {get;} }
/// <summary>
/// One object serves every listed client interface and always reports the same status text.
/// </summary>
public sealed class NotConnectedIntegrations : ISiloIdClient, IIntegrationStatus, ISiloDriveClient, ITelsafenSearchProvider, ISiloAiPageAssistant, ISiloGatewayPolicyClient, ISiloGridDeviceClient, ISiloBlockchainAuditClient { public string Status=>"Not Connected."; }
