using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Hangfire;
using Hangfire.PostgreSql;
using Platform.ServiceModel.External;
using Platform.Sync.Attributes;
using Platform.Sync.ConnectionFactories;
using Platform.Sync.Data;
using Platform.Sync.Plugins;
using Platform.Sync.Utils;
using ServiceStack.OrmLite;
using ServiceStack.OrmLite.SqlServer;
using ServiceStack.WebHost.Endpoints;

namespace Platform.Sync
{
  /// <summary>
  /// The ServiceStack app host: opens the databases, starts Hangfire and the sync jobs, and serves
  /// the services of this assembly under /api.
  /// </summary>
  public class PlatformSyncAppHost : AppHostBase
  {
    public static SyncDataConnectionFactory DataDbFactory;
    public static SyncControlConnectionFactory ControlDbFactory;
    private static BackgroundJobServer jobServer;

    public PlatformSyncAppHost() : base("Platform Sync", typeof(PlatformSyncAppHost).Assembly)
    {
    }

    public override void Configure()
    {
      ConfigureDatabases();
      ConfigureHangfire();
      jobServer = new BackgroundJobServer();

      try
      {
        DataSync.InitialiseSync();
      }
      catch (Exception ex)
      {
        // Sync stays disabled until billing answers.
        Logger.LogMessageToFile(GetType().Name, "Configure", "Billing check failed: " + ex.Message);
      }

      RecurringJob.AddOrUpdate("SyncFormEntries", () => DataSync.SyncFormEntries(), ConfigurationManager.AppSettings["SyncCron"]);
      PluginExecutor.ExecuteSyncPlugins();
    }

    /// <summary>
    /// Sets the connection factories and applies the control schema when its tables are missing.
    /// </summary>
    public static void ConfigureDatabases()
    {
      DataDbFactory = new SyncDataConnectionFactory(ConfigurationManager.ConnectionStrings["DataDb"].ConnectionString, SqlServerOrmLiteDialectProvider.Instance);
      ControlDbFactory = new SyncControlConnectionFactory(ConfigurationManager.ConnectionStrings["ControlDb"].ConnectionString, SqlServerOrmLiteDialectProvider.Instance);

      ControlDbFactory.Run(conn =>
      {
        var cn = (conn as OrmLiteConnection).DbConnection as SqlConnection;
        if (cn.GetColumnNames("PlatformConfig").Count > 0)
          return;

        var schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "ControlDb.sql"));
        using (var cmd = new SqlCommand(schema, cn))
        {
          cmd.ExecuteNonQuery();
        }
      });
    }

    /// <summary>
    /// Hangfire keeps its jobs in PostgreSQL; ExponentialBackOffRetry takes the place of its retry.
    /// </summary>
    public static void ConfigureHangfire()
    {
      GlobalConfiguration.Configuration.UsePostgreSqlStorage(options => options.UseNpgsqlConnection(ConfigurationManager.ConnectionStrings["HangfireDb"].ConnectionString));
      foreach (var filter in GlobalJobFilters.Filters.Where(f => f.Instance is AutomaticRetryAttribute).ToList())
      {
        GlobalJobFilters.Filters.Remove(filter.Instance);
      }
      GlobalJobFilters.Filters.Add(new ExponentialBackOffRetryAttribute());
    }

    public static void Stop()
    {
      if (jobServer != null)
        jobServer.Dispose();
    }
  }
}
