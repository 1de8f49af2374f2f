/*
 * Checks ProviderId and IntegrationKey against the configuration, then turns the query fields into
 * arguments for DataSync.GenerateDataSources.
 */
using System;
using Platform.ServiceModel.External;
using Platform.Sync.Data;
using Platform.Sync.Utils;
using ServiceStack.ServiceInterface;

namespace Platform.Sync.Services
{
  /// <summary>
  /// Devices read the data sources, all rows or only those changed since LastUpdated.
  /// </summary>
  public class DataService : Service
  {
    public object Get(DRows request)
    {
      if (request.ProviderId != Configs.ProviderId || request.IntegrationKey != Configs.IntegrationKey)
        return new DRowsResponse { ResponseStatus = AdminService.Refused("Wrong ProviderId or IntegrationKey") };

      // Taken before the rows are generated and returned as LastUpdated, for the device to send
      // back on its next request.
      var now = DateTime.UtcNow;
      // Ids may be separated by commas, pipes or semicolons, and empty pieces are dropped:
      // "a,,b;c" gives a, b, c. A null value gives no ids.
      var ids = (request.Ids ?? string.Empty).Split(new[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries);
      // An unset LastUpdated arrives as DateTime's default and becomes null.
      var lastUpdated = request.LastUpdated == default(DateTime) ? (DateTime?)null : request.LastUpdated;
      var users = string.IsNullOrEmpty(request.Email) ? null : new[] { request.Email };

      return new DRowsResponse
      {
        DataSources = DataSync.GenerateDataSources(ids, lastUpdated, users),
        LastUpdated = now
      };
    }
  }
}
