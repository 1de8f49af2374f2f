/*
 * Checks ServerId and SecretKey, then fills only the parts whose flags are set. Errors are
 * reported in ErrorMessage rather than as a response status.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using Platform.Integration.DTO;
using Platform.Sync.Data;
using Platform.Sync.Utils;
using ServiceStack.ServiceInterface;

namespace Platform.Sync.Services
{
  /// <summary>
  /// The Platform reads the text log, Hangfire's failures and the failed media downloads.
  /// </summary>
  public class LogsService : Service
  {
    public object Get(LogRequest request)
    {
      var response = new LogResponse();
      if (request.ServerId != Configs.ServerId || request.SecretKey != Configs.SecretKey)
      {
        response.ErrorMessage = "Wrong ServerId or SecretKey";
        return response;
      }

      try
      {
        // With no EndDate, the range runs to SqlDateTime.MaxValue, the latest value SQL Server's
        // datetime type holds.
        var endDate = request.EndDate ?? SqlDateTime.MaxValue.Value;
        if (request.TextLogs)
          response.TextLogs = File.Exists(Configs.LogFile) ? File.ReadAllText(Configs.LogFile) : string.Empty;
        if (request.HFLogs)
          response.HFLogs = DataSync.GetHangFireFailures(request.StartDate, endDate);
        if (request.FailedMediaLogs)
          response.MediaLogs = DataSync.GetFailedMediaFileAttempts(request.StartDate, endDate);
      }
      catch (Exception ex)
      {
        // Any failure is reported here, and parts filled before it are still returned.
        response.ErrorMessage = ex.Message;
      }
      return response;
    }
  }
}
