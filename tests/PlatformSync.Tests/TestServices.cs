/*
 * Gives the tests shared helpers. Start configures the app host's databases and Hangfire once per
 * process, Sql and Rows then work on the data database, and PublishForm and PublishEntry write
 * JSON files into the PlatformDataFolder setting. SetBilling posts to the billing URL, Http sends
 * raw requests to the running site, and Field and Answer build form DTOs. The assembly attribute
 * runs tests one at a time, since they share the started flag, databases and data folder.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using Platform.Integration;
using Platform.ServiceModel.External;
using Platform.Sync;
using Platform.Sync.Data;
using Platform.Sync.Utils;
using ServiceStack.OrmLite;
using ServiceStack.ServiceClient.Web;
using ServiceStack.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlatformSync.Tests
{
    /// <summary>
    /// Opens the program's databases and Hangfire storage as the app host does (the services of
    /// scripts/services.sh must run), and fills the Platform stand-in's data folder.
    /// </summary>
    public static class TestServices
    {
        /// <summary>
        /// Set only after both configure calls return, so if one throws, the next Start tries
        /// again.
        /// </summary>
        private static bool started;

        /// <summary>
        /// The settings as Configs holds them, taken before System.Web replaces the config system.
        /// </summary>
        public static readonly NameValueCollection Settings = ConfigurationManager.AppSettings;
        public static readonly ConnectionStringSettingsCollection ConnectionStrings = ConfigurationManager.ConnectionStrings;

        public static void Start()
        {
            if (started) return;
            // Reading a static member forces Configs' static initialization before the databases
            // and Hangfire are configured; the string itself is discarded.
            Configs.ProviderId.ToString();
            PlatformSyncAppHost.ConfigureDatabases();
            PlatformSyncAppHost.ConfigureHangfire();
            started = true;
        }

        public static void Sql(string sql)
        {
            Start();
            PlatformSyncAppHost.DataDbFactory.Run(conn =>
            {
                // Unwraps OrmLite's wrapper to reach the raw SqlConnection, so the text runs
                // exactly as given, with no parameters; a non-SQL Server connection fails the
                // cast.
                using (var cmd = new SqlCommand(sql, (SqlConnection)((OrmLiteConnection)conn).DbConnection))
                {
                    cmd.ExecuteNonQuery();
                }
            });
        }

        public static Rows Rows(string table, string sql)
        {
            Rows rows = null;
            // Unlike Sql this does not call Start, so a test runs Start or Sql first. The lambda
            // assigns the captured local, which stays null if Run never calls it.
            PlatformSyncAppHost.DataDbFactory.Run(conn => rows = ((SqlConnection)((OrmLiteConnection)conn).DbConnection).GenRows(table, sql));
            return rows;
        }

        public static string PlatformData(params string[] path)
        {
            // With a folder of D:\data and ("forms", "a.json") this gives D:\data\forms\a.json and
            // creates D:\data\forms if it is missing.
            var full = Path.Combine(Settings["PlatformDataFolder"], Path.Combine(path));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            return full;
        }

        public static void PublishForm(FormScreenDto design)
        {
            // "D" gives the 36-character hyphenated GUID with no braces, so the file is
            // forms/<guid>.json.
            File.WriteAllText(PlatformData("forms", design.Id.ToString("D") + ".json"), JsonSerializer.SerializeToString(design));
        }

        public static void PublishEntry(FormEntryDto entry)
        {
            File.WriteAllText(PlatformData("entries", entry.Id.ToString("D") + ".json"), JsonSerializer.SerializeToString(entry));
        }

        /// <summary>
        /// Sets the Platform stand-in's billing answer; only a test does this.
        /// </summary>
        public static void SetBilling(bool paid)
        {
            using (var client = new JsonServiceClient(Configs.SyncBillingUrl))
            {
                client.Send<SyncBillingDtoResponse>("POST", "test/billing", new SyncBillingDtoResponse { Enabled = paid, VerboseLogging = paid });
            }
        }

        public const string Site = "http://127.0.0.1:8080/";

        /// <summary>
        /// A request to the started site (scripts/start.sh); a form or JSON body makes it a POST.
        /// </summary>
        public static Tuple<HttpStatusCode, string, string> Http(string url, string form, CookieContainer cookies = null, string contentType = "application/x-www-form-urlencoded")
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Redirects come back as they are, so a test can read their status and Location.
            request.AllowAutoRedirect = false;
            // Without a container passed in, cookies set by the response are lost; passing one
            // keeps a session across calls.
            request.CookieContainer = cookies ?? new CookieContainer();
            request.Timeout = 120000;
            if (form != null)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                using (var writer = new StreamWriter(request.GetRequestStream())) writer.Write(form);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // GetResponse throws on 4xx and 5xx statuses; taking the attached response returns
                // them like any other. Timeouts and connection failures carry no response and
                // still throw.
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // Location is null when the response has no such header.
                return Tuple.Create(response.StatusCode, response.Headers["Location"], reader.ReadToEnd());
            }
        }

        public static FormScreenFieldDto Field(string name, FormElementType type, bool hasGeo = false, string parent = null)
        {
            return new FormScreenFieldDto { Name = name, Type = type, HasGeo = hasGeo, Parent = parent };
        }

        public static FormEntryAnswerDto Answer(string name, string value, params FormEntryAnswerDto[] answers)
        {
            var answer = new FormEntryAnswerDto { Name = name, Value = value };
            // With no nested answers, Answers keeps the DTO's default instead of getting an empty
            // list.
            if (answers.Length > 0)
            {
                answer.Answers = new FormEntryAnswerDtos();
                answer.Answers.AddRange(answers);
            }
            return answer;
        }
    }
}
