/*
 * GET and POST both go through Answer; only POST changes anything. Every response carries the
 * current Enabled and Verbose values and the assembly version.
 */
using Platform.ServiceModel.External;
using Platform.Sync.Data;
using Platform.Sync.Models;
using Platform.Sync.Utils;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Platform.Sync.Services
{
  /// <summary>
  /// The Platform reads (GET) or sets (POST) the sync's Enabled and Verbose switches; Enabled turns
  /// sync on only while the billing service answers paid.
  /// </summary>
  public class AdminService : Service
  {
    public object Get(AdminSettings request)
    {
      return Answer(request, false);
    }

    public object Post(AdminSettings request)
    {
      return Answer(request, true);
    }

    private static AdminSettingsResponse Answer(AdminSettings request, bool set)
    {
      // On a mismatch nothing is read or changed, and the response holds only the refusal status.
      if (request.ServerId != Configs.ServerId || request.SecretKey != Configs.SecretKey)
        return new AdminSettingsResponse { ResponseStatus = Refused("Wrong ServerId or SecretKey") };

      if (set)
      {
        // Enabling does not set the flag directly; InitialiseSync decides. The response reads
        // Enabled afterwards, so the caller sees the outcome, which may still be false.
        if (request.Enabled)
          DataSync.InitialiseSync();
        else
          PlatformConfig.SyncConfig.Enabled = false;
        // Verbose is set whether the request enables or disables sync.
        PlatformConfig.SyncConfig.Verbose = request.Verbose;
      }

      return new AdminSettingsResponse
      {
        Enabled = PlatformConfig.SyncConfig.Enabled,
        Verbose = PlatformConfig.SyncConfig.Verbose,
        Version = typeof(PlatformSyncAppHost).Assembly.GetName().Version.ToString()
      };
    }

    /// <summary>
    /// Builds the Unauthorized status that DataService also returns.
    /// </summary>
    public static ResponseStatus Refused(string message)
    {
      return new ResponseStatus { ErrorCode = "Unauthorized", Message = message };
    }
  }
}
