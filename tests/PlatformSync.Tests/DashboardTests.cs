/*
 * Tests for the running sync site. They cover sign-in over HTTP, the dashboard model that
 * HomeController builds from Hangfire and a form table, rescheduling of a failed job, plug-ins
 * compiled into pluginsbin, and mail written by ServerEmailer. The sign-in test talks only to the
 * site through TestServices.Http. The dashboard and plug-in tests call Start first, so Hangfire
 * storage and the data database are ready before they enqueue jobs, create tables or load
 * plug-ins. The dashboard test runs its own Hangfire server on the "dashboard" queue, so its two
 * failing jobs get processed.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Web.Mvc;
using Hangfire;
using Hangfire.Storage;
using Microsoft.CSharp;
using Platform.Sync.Attributes;
using Platform.Sync.Controllers;
using Platform.Sync.Data;
using Platform.Sync.Emailer;
using Platform.Sync.Plugins;
using Xunit;
using static PlatformSync.Tests.TestServices;

namespace PlatformSync.Tests
{
    /// <summary>
    /// Sign-in, the dashboard's model, rescheduling and plug-ins, as the start joins them.
    /// </summary>
    public class DashboardTests
    {
        /// <summary>
        /// Signs in on the started site, as a browser does.
        /// </summary>
        [Theory]
        [InlineData("admin@example.com", "change-me", true)]
        [InlineData("admin@example.com", "wrong", false)]
        [InlineData("", "change-me", false)]
        public void Sign_in_accepts_only_a_listed_user_and_password(string email, string password, bool signedIn)
        {
            // One cookie container is shared by every request, so the sign-in cookie set by the
            // POST is sent with the later Home/Index request. Without it, that request would be
            // redirected to LogOn again.
            var cookies = new CookieContainer();
            // The tuple holds the status code in Item1, the redirect location in Item2 and the
            // body in Item3. Before sign-in, the dashboard answers with a redirect (Found) to the
            // sign-in page.
            var asked = Http(Site + "Home/Index", null, cookies);
            Assert.Equal(HttpStatusCode.Found, asked.Item1);
            Assert.Contains("/Account/LogOn", asked.Item2);

            // Only the email is escaped. The test passwords hold URL-safe characters alone, so
            // they go into the form body as they are. An empty email escapes to an empty value and
            // must be refused.
            var answer = Http(Site + "Account/LogOn?returnUrl=%2FHome%2FIndex", "Email=" + Uri.EscapeDataString(email) + "&Password=" + password, cookies);

            if (signedIn)
            {
                // A successful sign-in redirects to the decoded returnUrl, "%2FHome%2FIndex"
                // becoming "/Home/Index". The follow-up request then shows the dashboard page.
                Assert.Equal("/Home/Index", answer.Item2);
                Assert.Contains("Form tables", Http(Site + "Home/Index", null, cookies).Item3);
            }
            else
            {
                // A refused sign-in gives no redirect. The form is shown again with status OK and
                // the error text.
                Assert.Equal(HttpStatusCode.OK, answer.Item1);
                Assert.Contains("Incorrect user name or password.", answer.Item3);
            }
        }

        /// <summary>
        /// No retry attempts are allowed here, so the thrown exception leaves this job in the
        /// Failed state that the polling loop waits for.
        /// </summary>
        [Queue("dashboard")]
        [ExponentialBackOffRetry(Attempts = 0)]
        public static void FailingJob()
        {
            throw new InvalidOperationException("failed for the dashboard");
        }

        /// <summary>
        /// With retry attempts left, the first failure puts this job back into the Scheduled state
        /// for another try. The dashboard lists it there with FirstRun false.
        /// </summary>
        [Queue("dashboard")]
        [ExponentialBackOffRetry(Attempts = 2)]
        public static void RetriedJob()
        {
            throw new InvalidOperationException("retried for the dashboard");
        }

        [Fact]
        public void Dashboard_shows_counts_scheduled_retried_and_failed_jobs_and_reschedules()
        {
            Start();
            // An eight-hex-digit random suffix gives each run its own table, so counts from
            // earlier runs cannot mix in.
            var table = "frm_dash_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Sql("CREATE TABLE [" + table + "] ([Id] uniqueidentifier, [ItemNo] int)");
            var id = Guid.NewGuid();
            // Two rows share one Id, as items 0 and 1 of a single entry, and a third row has
            // another Id. The dashboard is expected to report 2, so it counts distinct entries,
            // not rows.
            Sql("INSERT INTO [" + table + "] VALUES ('" + id + "', 0), ('" + id + "', 1), ('" + Guid.NewGuid() + "', 0)");
            // The sync job is scheduled an hour ahead, so it is still waiting when the model is
            // built, and its RunAt reads "in …".
            var scheduled = BackgroundJob.Schedule(() => DataSync.SyncFormSafe("Site Visit"), TimeSpan.FromHours(1));
            var failed = BackgroundJob.Enqueue(() => FailingJob());
            var retried = BackgroundJob.Enqueue(() => RetriedJob());
            // This server listens on the "dashboard" queue alone, where both throwing jobs were
            // put. Disposing it at the end of the block stops it before the model is read.
            using (new BackgroundJobServer(new BackgroundJobServerOptions { Queues = new[] { "dashboard" } }))
            {
                var connection = JobStorage.Current.GetConnection();
                // Polls up to 120 times at 500 ms, about a minute, until the failed job is Failed
                // and the retried job is Scheduled. If time runs out, the assertions below report
                // the mismatch.
                for (var i = 0; i < 120 && (connection.GetStateData(failed).Name != "Failed" || connection.GetStateData(retried).Name != "Scheduled"); i++)
                {
                    Thread.Sleep(500);
                }
            }

            // Index returns a ViewResult whose model carries entry counts per form table,
            // scheduled and failed jobs, and Hangfire statistics.
            var model = (HomeViewModel)((ViewResult)new HomeController().Index()).Model;

            Assert.Equal(2, model.TotalEntries[table]);
            var poll = model.ScheduledJobs.Single(j => j.JobId == scheduled);
            Assert.Equal("Poll Form Entries", poll.Name);
            // FirstRun is true for a job that has never run, unlike the retried job checked next.
            Assert.True(poll.FirstRun);
            Assert.StartsWith("in ", poll.RunAt);
            Assert.False(model.ScheduledJobs.Single(j => j.JobId == retried).FirstRun);
            Assert.Equal("failed for the dashboard", model.FailedJobs.Single(j => j.JobId == failed).ExceptionMessage);
            Assert.True(model.StatsDto.Failed > 0);

            // Reschedule takes a list of job ids. The reply states the count and ends with a
            // space.
            var message = (ContentResult)new HomeController().Reschedule(new List<string> { failed });
            Assert.Equal("1 job successfully rescheduled ", message.Content);
        }

        [Fact]
        public void Plugins_in_pluginsbin_are_loaded_scheduled_and_listed()
        {
            Start();
            // ASP.NET gives the application a dynamic directory, where the plug-ins are copied;
            // Mono's does not exist yet in the pre-start phase.
            if (AppDomain.CurrentDomain.DynamicDirectory == null)
                AppDomain.CurrentDomain.SetDynamicBase(Path.Combine(Path.GetTempPath(), "platformsync-dynamic-" + Guid.NewGuid()));
            // Plug-in assemblies and their views are placed under pluginsbin in the application's
            // base directory, where the loader looks for them.
            var pluginDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pluginsbin");
            // The view is written under pluginsbin/Views/Report. After loading, the test expects
            // it copied to the site's own Views/Report folder.
            Directory.CreateDirectory(Path.Combine(pluginDir, "Views", "Report"));
            File.WriteAllText(Path.Combine(pluginDir, "Views", "Report", "Index.cshtml"), "<p>Report</p>");
            // The plug-in is compiled against the assembly that defines ISyncPlugin, with its
            // output written straight into pluginsbin.
            var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", typeof(ISyncPlugin).Assembly.Location },
                Path.Combine(pluginDir, "TestPlugin.dll"));
            // The source holds one concrete plug-in, one concrete controller and two abstract
            // bases. The test expects a single controller, so abstract types are not turned into
            // plug-ins or controllers. The plug-in asks for a job delayed two hours and a
            // recurring job with the cron "0 3 * * *", daily at 03:00.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options, @"
                using System;
                using Platform.Sync.Plugins;
                public class TestPlugin : ISyncPlugin
                {
                    public static void Run() { }
                    public void Init() { }
                    public PluginJob Schedule() { return new PluginJob { MethodCall = () => Run(), Delay = TimeSpan.FromHours(2) }; }
                    public PluginJob AddRecurring() { return new PluginJob { RecurringJobId = ""test-plugin"", MethodCall = () => Run(), CronExpression = ""0 3 * * *"" }; }
                }
                public class ReportController : ISyncPluginController
                {
                    public string Name { get { return ""Reports""; } }
                }
                public abstract class PluginBase : ISyncPlugin
                {
                    public void Init() { }
                    public abstract PluginJob Schedule();
                    public PluginJob AddRecurring() { return null; }
                }
                public abstract class ControllerBase : ISyncPluginController
                {
                    public abstract string Name { get; }
                }");
            Assert.Empty(compiled.Errors);
            // A plug-in whose base class is in an assembly that pluginsbin lacks is skipped.
            var missing = Path.Combine(Path.GetTempPath(), "MissingBase-" + Guid.NewGuid() + ".dll");
            // MissingBase is compiled to the temp folder, outside pluginsbin. BrokenPlugin, which
            // derives from it, therefore cannot have its types resolved at load time.
            Assert.Empty(new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(new string[0], missing),
                "public class MissingBase { }").Errors);
            Assert.Empty(new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(new[] { missing }, Path.Combine(pluginDir, "BrokenPlugin.dll")),
                "public class BrokenPlugin : MissingBase { }").Errors);

            // Loading comes before executing. The assertions after both calls check the loaded
            // controllers, the copied view and the jobs the plug-in asked for, which shows that
            // BrokenPlugin did not stop the load.
            PluginExecutor.LoadSyncPlugins();
            PluginExecutor.ExecuteSyncPlugins();

            var controller = Assert.Single(PluginExecutor.Controllers);
            Assert.Equal("Reports", controller.Name);
            // ControllerName "Report" comes from the type name ReportController without its
            // "Controller" ending. Name comes from the plug-in's own property.
            Assert.Equal("Report", controller.ControllerName);
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Views", "Report", "Index.cshtml")));
            Assert.Contains(JobStorage.Current.GetConnection().GetRecurringJobs(), j => j.Id == "test-plugin");
            var monitoring = JobStorage.Current.GetMonitoringApi();
            // A scheduled job whose method cannot be resolved has a null Job, hence the check
            // before reading its type name.
            Assert.Contains(monitoring.ScheduledJobs(0, 1000), j => j.Value.Job != null && j.Value.Job.Type.Name == "TestPlugin");
        }

        [Fact]
        public void ServerEmailer_sends_the_message_with_its_attachment_and_refuses_a_missing_file()
        {
            // A fresh subject picks out this test's message among any others in the mail folder.
            var subject = "Sync report " + Guid.NewGuid();
            var attachment = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid() + ".csv");
            File.WriteAllText(attachment, "Id,Count\n1,2\n");
            var emailer = new ServerEmailer();

            // A missing attachment path makes SendEmail throw FileNotFoundException instead of
            // sending without it.
            Assert.Throws<FileNotFoundException>(() => emailer.SendEmail(new MailMessage("sync@example.com", "admin@example.com", subject, "none"), new[] { attachment + ".none" }));
            Assert.True(emailer.SendEmail(new MailMessage("sync@example.com", "admin@example.com", subject, "The report"), new[] { attachment }));

            // Messages are read from the mail folder's "new" subfolder. Single requires exactly
            // one file with this subject, so the failed call above wrote nothing.
            var message = Assert.Single(Directory.GetFiles(Path.Combine(Settings["MailFolder"], "new")).Select(File.ReadAllText), m => m.Contains(subject));
            Assert.Contains("Subject: " + subject, message);
            Assert.Contains(Path.GetFileName(attachment), message);
            // The attachment appears in the message as the Base64 of its UTF-8 bytes.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Id,Count\n1,2\n")), message);
        }
    }
}
