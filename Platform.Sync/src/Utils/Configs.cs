/*
 * Every property reads its setting again on each access and parses it then. A missing or malformed
 * required value therefore throws at the point of use, not at startup.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using Platform.Sync.Models;

namespace Platform.Sync.Utils
{
  /// <summary>
  /// The sync's settings, read from the appSettings of Web.config under their own names.
  /// </summary>
  public static class Configs
  {
    /// <summary>
    /// Captured once when the class is first used.
    /// </summary>
    private static readonly NameValueCollection AppSettings = ConfigurationManager.AppSettings;

    /// <summary>
    /// Guid.Parse throws when ServerId is missing or not a Guid. SecretKey and ProviderId below
    /// behave the same way.
    /// </summary>
    public static Guid ServerId { get { return Guid.Parse(Setting("ServerId")); } }
    public static Guid SecretKey { get { return Guid.Parse(Setting("SecretKey")); } }
    public static string SyncSelfUrl { get { return Setting("SyncSelfUrl"); } }
    public static string SyncBillingUrl { get { return Setting("SyncBillingUrl"); } }
    public static string SyncUrl { get { return Setting("SyncUrl"); } }
    public static string IntegrationKey { get { return Setting("IntegrationKey"); } }
    public static int ProviderId { get { return int.Parse(Setting("ProviderId")); } }
    /// <summary>
    /// A missing ExternalIds gives "", not null.
    /// </summary>
    public static string ExternalIds { get { return Setting("ExternalIds") ?? string.Empty; } }
    /// <summary>
    /// A missing value means false. bool.Parse accepts "true" or "false" in any case, and any other
    /// text throws FormatException. StoreMediaGeoValues works the same way.
    /// </summary>
    public static bool DownloadMedia { get { return bool.Parse(Setting("DownloadMedia") ?? "false"); } }
    public static string MediaPath { get { return Setting("MediaPath"); } }
    public static bool StoreMediaGeoValues { get { return bool.Parse(Setting("StoreMediaGeoValues") ?? "false"); } }
    public static string LogFile { get { return Setting("LogFile"); } }

    /// <summary>
    /// The verbose switch that billing and the admin service set.
    /// </summary>
    public static bool Verbose { get { return PlatformConfig.SyncConfig != null && PlatformConfig.SyncConfig.Verbose; } }

    /// <summary>
    /// The NameValueCollection indexer returns null for a missing key. Callers either supply a
    /// default or let the parse throw.
    /// </summary>
    private static string Setting(string name)
    {
      return AppSettings[name];
    }
  }
}
