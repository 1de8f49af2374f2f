using System;
using System.IO;
using System.Linq;
using System.Web;
using Platform.Integration.DTO;
using Platform.ServiceModel.External;
using Platform.Sync;
using Platform.Sync.Data;
using Platform.Sync.Models;
using Platform.Sync.Utils;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using ServiceStack.WebHost.Endpoints;
using Xunit;
using static PlatformSync.Tests.TestServices;

namespace PlatformSync.Tests
{
    /// <summary>
    /// The /api/v1 services through the api* handler: a request in, JSON out.
    /// </summary>
    public class ApiTests
    {
        private class TestAppHost : PlatformSyncAppHost
        {
            public override void Configure()
            {
                Start();
            }
        }

        private static T Call<T>(string verb, string path, string query)
        {
            if (AppHostBase.Instance == null) new TestAppHost().Init();
            var writer = new StringWriter();
            var context = new HttpContext(new HttpRequest("", "http://localhost/api" + path, query), new HttpResponse(writer));
            context.Request.RequestType = verb;
            new ServiceStackHttpHandlerFactory().GetHandler(context, verb, path, null).ProcessRequest(context);
            return JsonSerializer.DeserializeFromString<T>(writer.ToString());
        }

        private static readonly string Keys = "ServerId=" + Configs.ServerId + "&SecretKey=" + Configs.SecretKey;

        [Fact]
        public void Admin_reads_and_sets_the_switches_for_the_right_keys_only()
        {
            PlatformConfig.SyncConfig = new SyncConfig();
            var read = Call<AdminSettingsResponse>("GET", "/v1/admin", Keys);
            Assert.False(read.Enabled);
            Assert.Equal(typeof(PlatformSyncAppHost).Assembly.GetName().Version.ToString(), read.Version);

            var set = Call<AdminSettingsResponse>("POST", "/v1/admin", Keys + "&Enabled=true&Verbose=true");
            Assert.True(set.Enabled && set.Verbose);
            Assert.True(PlatformConfig.SyncEnabled() && Configs.Verbose);

            var refused = Call<AdminSettingsResponse>("POST", "/v1/admin", "ServerId=" + Configs.ServerId + "&SecretKey=" + Guid.NewGuid() + "&Enabled=false");
            Assert.Equal("Unauthorized", refused.ResponseStatus.ErrorCode);
            Assert.True(PlatformConfig.SyncEnabled());
            PlatformConfig.SyncConfig = new SyncConfig();
        }

        [Fact]
        public void Logs_give_the_kinds_asked_for()
        {
            Start();
            Logger.LogMessageToFile("ApiTests", "Logs", "a line for the logs api");
            var url = "http://media.example/" + Guid.NewGuid();
            PlatformSyncAppHost.ControlDbFactory.Run(conn =>
            {
                using (var cmd = ((ServiceStack.OrmLite.OrmLiteConnection)conn).DbConnection.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO [MediaRetryAttempts] ([Url], [Attempt], [ExceptionLog], [LastAttempt]) VALUES (N'" + url + "', 3, N'timeout', '" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                    cmd.ExecuteNonQuery();
                }
            });

            var logs = Call<LogResponse>("GET", "/v1/logs", Keys + "&TextLogs=true&FailedMediaLogs=true&StartDate=" + DateTime.UtcNow.AddHours(-1).ToString("o"));

            Assert.Null(logs.ErrorMessage);
            Assert.Contains("a line for the logs api", logs.TextLogs);
            Assert.Equal(3, logs.MediaLogs.Single(m => m.Url == url).Attempt);
            Assert.Null(logs.HFLogs);
            Assert.NotNull(Call<LogResponse>("GET", "/v1/logs", Keys + "&HFLogs=true").HFLogs);
            Assert.NotNull(Call<LogResponse>("GET", "/v1/logs", "TextLogs=true").ErrorMessage);
        }

        [Fact]
        public void Data_gives_the_changed_rows_of_several_sources_for_the_right_key()
        {
            Start();
            var first = "ds_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var second = "ds_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            foreach (var table in new[] { first, second })
            {
                Sql("CREATE TABLE [" + table + "] ([Id] int, [_userIds] nvarchar(200), [_lastUpdated] datetime, [_deleted] bit)");
                Sql("INSERT INTO [" + table + "] VALUES (1, N'ann@example.com', '2020-01-01 00:00:00.000', 0), (2, N'ann@example.com', '2024-06-01 00:00:00.000', 0)");
            }
            var query = "ProviderId=" + Configs.ProviderId + "&IntegrationKey=" + Configs.IntegrationKey + "&Ids=" + first + "," + second;

            var changed = Call<DRowsResponse>("GET", "/v1/data", query + "&Email=ann@example.com&LastUpdated=2024-01-01T00:00:00Z");

            Assert.Equal(new[] { first, second }, changed.DataSources.Select(d => d.Id));
            Assert.All(changed.DataSources, d => Assert.Equal("2", Assert.Single(d.NewRows)[0]));
            Assert.InRange(changed.LastUpdated, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal(2, Call<DRowsResponse>("GET", "/v1/data", query).DataSources[0].Rows.Count);
            Assert.Equal("Unauthorized", Call<DRowsResponse>("GET", "/v1/data", query.Replace("IntegrationKey=", "IntegrationKey=x")).ResponseStatus.ErrorCode);
        }
    }
}
