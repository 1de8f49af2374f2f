/*
 * Search only forwards to Get. Get overwrites the request's IntegrationKey with the configured
 * one, then sends a single GET to the URL that GenUrl builds from SyncUrl and the path. The client
 * is disposed after that one call.
 */
using Platform.ServiceModel.External;
using Platform.Sync.Utils;
using ServiceStack.ServiceClient.Web;

namespace Platform.Sync.Clients
{
  /// <summary>
  /// Sends requests to the Platform's REST API at Configs.SyncUrl with this sync's IntegrationKey.
  /// </summary>
  public static class RestClient
  {
    public static TResponse Search<TResponse, TRequest>(TRequest request, string path) where TRequest : IExternalDto
    {
      return Get<TResponse, TRequest>(request, path);
    }

    public static TResponse Get<TResponse, TRequest>(TRequest request, string path) where TRequest : IExternalDto
    {
      request.IntegrationKey = Configs.IntegrationKey;
      using (var client = new JsonServiceClient(Configs.SyncUrl))
      {
        return client.Send<TResponse>("GET", HelperFunctions.GenUrl(Configs.SyncUrl, path), request);
      }
    }
  }
}
