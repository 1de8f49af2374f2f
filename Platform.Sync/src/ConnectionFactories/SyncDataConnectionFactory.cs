/*
 * A second OrmLite connection factory type, also without behaviour of its own; its constructor
 * only forwards the connection string and dialect provider to the base.
 */
using ServiceStack.OrmLite;
using ServiceStack.OrmLite.SqlServer;
using System.Data.SqlClient;
using Platform.Sync.Utils;

namespace Platform.Sync.ConnectionFactories
{
  public class SyncDataConnectionFactory : OrmLiteConnectionFactory
  {
    public SyncDataConnectionFactory(string connectionString, IOrmLiteDialectProvider dialectProvider) : base(connectionString, dialectProvider)
    {}
  }
}
