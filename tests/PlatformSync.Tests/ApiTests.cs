/*
 * Drives the started site's api/v1 services over HTTP and checks the JSON that comes back. Api
 * builds the URL from Site, sends the optional JSON body and deserializes the third item of Http's
 * result with ServiceStack. SiteSql runs one statement on a named connection string. The admin
 * test flips switches and sets both back to false at the end. The logs test has the site's
 * Hangfire server run a failing download and then polls. The data test creates two fresh tables
 * and reads their changed rows.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using Hangfire;
using Hangfire.PostgreSql;
using Platform.Integration.DTO;
using Platform.ServiceModel.External;
using Platform.Sync.Data;
using Platform.Sync.Utils;
using ServiceStack.Text;
using Xunit;
using static PlatformSync.Tests.TestServices;

namespace PlatformSync.Tests
{
    /// <summary>
    /// The /api/v1 services of the started site: a request in, JSON out. The keys are the same in
    /// the site's Web.config and the tests' App.config.
    /// </summary>
    public class ApiTests
    {
        private static T Api<T>(string path, string query, string json = null)
        {
            // The "?" is always added, so an empty query gives, for example, Site +
            // "api/v1/admin?", and the keys then travel only in the JSON body.
            return JsonSerializer.DeserializeFromString<T>(Http(Site + "api" + path + "?" + query, json, null, "application/json").Item3);
        }

        private static void SiteSql(string connectionName, string sql)
        {
            using (var connection = new SqlConnection(ConnectionStrings[connectionName].ConnectionString))
            using (var cmd = new SqlCommand(sql, connection))
            {
                connection.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Built once, when the type is first used, from the test Configs; it becomes the query
        /// string of every read that must be authorised.
        /// </summary>
        private static readonly string Keys = "ServerId=" + Configs.ServerId + "&SecretKey=" + Configs.SecretKey;

        [Fact]
        public void Admin_reads_and_sets_the_switches_for_the_right_keys_only()
        {
            var read = Api<AdminSettingsResponse>("/v1/admin", Keys);
            Assert.False(read.Enabled);
            Assert.Equal(typeof(Platform.Sync.PlatformSyncAppHost).Assembly.GetName().Version.ToString(), read.Version);

            // Billing answers unpaid: Enabled stays false, Verbose is set.
            var body = "{\"ServerId\":\"" + Configs.ServerId + "\",\"SecretKey\":\"" + Configs.SecretKey + "\",\"Enabled\":true,\"Verbose\":true}";
            // Sends the credentials in the body with an empty query string; the answer shows
            // Enabled false because billing is unpaid at this point.
            var set = Api<AdminSettingsResponse>("/v1/admin", "", body);
            Assert.False(set.Enabled);
            Assert.True(set.Verbose);
            read = Api<AdminSettingsResponse>("/v1/admin", Keys);
            Assert.False(read.Enabled);
            Assert.True(read.Verbose);
            try
            {
                // Billing is turned on only inside try, and the finally turns it off again even
                // when an assert fails, so later reads see the unpaid state.
                SetBilling(true);
                Assert.True(Api<AdminSettingsResponse>("/v1/admin", "", body).Enabled);
                Assert.False(Api<AdminSettingsResponse>("/v1/admin", "", body.Replace("\"Enabled\":true", "\"Enabled\":false")).Enabled);
            }
            finally
            {
                SetBilling(false);
            }

            // body.Replace("true", "false") turns both Enabled and Verbose false. The query
            // carries a random SecretKey, so the call must be refused, and the next read proves it
            // by finding Verbose still true.
            var refused = Api<AdminSettingsResponse>("/v1/admin", "ServerId=" + Configs.ServerId + "&SecretKey=" + Guid.NewGuid(), body.Replace("true", "false"));
            Assert.Equal("Unauthorized", refused.ResponseStatus.ErrorCode);
            Assert.True(Api<AdminSettingsResponse>("/v1/admin", Keys).Verbose);
            // Turns both switches back off and ignores the answer.
            Api<AdminSettingsResponse>("/v1/admin", "", body.Replace("true", "false"));
        }

        [Fact]
        public void Logs_give_the_kinds_asked_for()
        {
            // The site's job server runs a media download that fails: the Platform lacks the file.
            var missing = new MediaFile { EntryId = Guid.NewGuid(), Filename = "none.jpg" };
            // Enqueued into the site's PostgreSQL Hangfire storage, so the site's job server runs
            // the download, not the test process.
            new BackgroundJobClient(new PostgreSqlStorage(ConnectionStrings["SiteHangfireDb"].ConnectionString))
                .Enqueue(() => new MediaFileManager().DownloadMediaFile(missing, Path.GetTempPath()));
            var logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Settings["SiteFolder"], "App_Data", "logs", "sync.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            // This line is what TextLogs must contain later; the folder is created first so the
            // append cannot fail for a missing directory.
            File.AppendAllText(logFile, "a line for the logs api" + Environment.NewLine);

            LogResponse logs = null;
            // Polls up to 120 times at 500 ms, about one minute, until a media log mentions the
            // EntryId. logs starts null, so at least one request is always made.
            for (var i = 0; i < 120 && (logs == null || !logs.MediaLogs.Any(m => m.Url.Contains(missing.EntryId.ToString()))); i++)
            {
                Thread.Sleep(500);
                logs = Api<LogResponse>("/v1/logs", Keys + "&TextLogs=true&FailedMediaLogs=true&StartDate=" + DateTime.UtcNow.AddHours(-1).ToString("o"));
            }

            Assert.Null(logs.ErrorMessage);
            Assert.Contains("a line for the logs api", logs.TextLogs);
            var media = logs.MediaLogs.Single(m => m.Url.Contains(missing.EntryId.ToString()));
            Assert.Equal(1, media.Attempt);
            Assert.Contains("404", media.Exception);
            Assert.Null(logs.HFLogs);
            Assert.NotNull(Api<LogResponse>("/v1/logs", Keys + "&HFLogs=true").HFLogs);
            // With no ServerId or SecretKey, the service answers with an ErrorMessage instead of
            // logs.
            Assert.NotNull(Api<LogResponse>("/v1/logs", "TextLogs=true").ErrorMessage);
        }

        [Fact]
        public void Data_gives_the_changed_rows_of_several_sources_for_the_right_key()
        {
            // Eight hex digits of a new Guid give each run its own table names.
            var first = "ds_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var second = "ds_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            foreach (var table in new[] { first, second })
            {
                SiteSql("SiteDataDb", "CREATE TABLE [" + table + "] ([Id] int, [_userIds] nvarchar(200), [_lastUpdated] datetime, [_deleted] bit)");
                SiteSql("SiteDataDb", "INSERT INTO [" + table + "] VALUES (1, N'ann@example.com', '2020-01-01 00:00:00.000', 0), (2, N'ann@example.com', '2024-06-01 00:00:00.000', 0)");
            }
            var query = "ProviderId=" + Configs.ProviderId + "&IntegrationKey=" + Configs.IntegrationKey + "&Ids=" + first + "," + second;

            // With LastUpdated 2024-01-01, only row 2 (dated 2024-06-01) is newer, and row 1 from
            // 2020 is left out; the Asserts below expect one NewRows entry whose first value is
            // "2".
            var changed = Api<DRowsResponse>("/v1/data", query + "&Email=ann@example.com&LastUpdated=2024-01-01T00:00:00Z");

            Assert.Equal(new[] { first, second }, changed.DataSources.Select(d => d.Id));
            Assert.All(changed.DataSources, d => Assert.Equal("2", Assert.Single(d.NewRows)[0]));
            Assert.InRange(changed.LastUpdated.ToUniversalTime(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            // Without Email and LastUpdated, Rows holds both inserted rows.
            Assert.Equal(2, Api<DRowsResponse>("/v1/data", query).DataSources[0].Rows.Count);
            // Prefixing the key with "x" makes it wrong, so the response must carry the
            // Unauthorized error code.
            Assert.Equal("Unauthorized", Api<DRowsResponse>("/v1/data", query.Replace("IntegrationKey=", "IntegrationKey=x")).ResponseStatus.ErrorCode);
        }
    }
}
