using System.Configuration;
using Platform.Sync.ConnectionFactories;
using ServiceStack.OrmLite.SqlServer;

namespace Platform.Sync
{
  public class PlatformSyncAppHost
  {
    public static SyncDataConnectionFactory DataDbFactory = new SyncDataConnectionFactory(
      ConfigurationManager.ConnectionStrings["DataDb"].ConnectionString, SqlServerOrmLiteDialectProvider.Instance);

    public static SyncControlConnectionFactory ControlDbFactory = new SyncControlConnectionFactory(
      ConfigurationManager.ConnectionStrings["ControlDb"].ConnectionString, SqlServerOrmLiteDialectProvider.Instance);
  }
}
