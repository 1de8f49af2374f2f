/*
 * Defines the contract shared by external DTOs, an integration key and a log summary, which
 * provider-scoped DTOs extend with a provider id.
 */
namespace Platform.ServiceModel.External
{
    public interface IExternalDto
    {
        string IntegrationKey { get; set; }
        string ToLogString();
    }

    public interface IExternalProviderDto : IExternalDto
    {
        int ProviderId { get; set; }
    }

    public enum ProviderStatus
    {
        Active,
        Retired
    }
}
