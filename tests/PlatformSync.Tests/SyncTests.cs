/*
 * End-to-end tests of the sync jobs. A form design and entries are published to the Platform's
 * data folder, DataSync runs, and the tests check the rows in the form table, the form's last sync
 * date in the control database, and the Hangfire jobs queued for media downloads and form syncs.
 * Error paths are also checked: an unknown form, a missing media file, and a refused integration
 * key. Designs and entries come from StorageTests. Settings and the billing answer are changed and
 * then put back in finally blocks, so later tests see them as before.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Hangfire;
using Platform.ServiceModel.External;
using Platform.Sync;
using Platform.Sync.Data;
using Platform.Sync.Models;
using Platform.Sync.Utils;
using Xunit;
using static PlatformSync.Tests.StorageTests;
using static PlatformSync.Tests.TestServices;

namespace PlatformSync.Tests
{
    /// <summary>
    /// The sync jobs end to end, against the Platform stand-in's data folder.
    /// </summary>
    public class SyncTests
    {
        [Fact]
        public void SyncForm_copies_new_entries_and_schedules_their_media()
        {
            Start();
            // A random suffix gives each run its own form. The table name is "frm_" plus the
            // external id with spaces turned into underscores, and the assertions read that table.
            var externalId = "Visit " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var table = "frm_" + externalId.Replace(" ", "_");
            var design = Design(externalId);
            PublishForm(design);
            var first = Entry(design, DateTime.UtcNow.AddHours(-1), "first");
            PublishEntry(first);
            // The file is written where the Platform serves media for this entry id, so the
            // scheduled download can find it.
            File.WriteAllText(PlatformData("media", first.Id.ToString("D"), "photo.jpg"), "jpeg bytes");
            // Taken before the sync starts, so the stored sync date can be checked against it.
            var fetchStart = DateTime.UtcNow;

            DataSync.SyncForm(externalId);

            // One entry with two Items occurrences gives two rows.
            Assert.Equal(2, Rows(table, "SELECT * FROM [" + table + "]").Count);
            // The new date is taken before the fetch's pause between pages, not after it.
            Assert.InRange(PlatformConfig.GetLastSyncDate(PlatformSyncAppHost.ControlDbFactory, Configs.ProviderId, externalId),
                fetchStart.AddMinutes(-2), fetchStart.AddMinutes(-2).AddSeconds(20));
            var monitoring = JobStorage.Current.GetMonitoringApi();
            // Finds this entry's download among the scheduled jobs by method name and
            // MediaFile.EntryId. It is run directly with the job's own arguments, the file and the
            // target folder, instead of waiting for a server.
            var download = monitoring.ScheduledJobs(0, 1000).Select(j => monitoring.JobDetails(j.Key).Job)
                .Single(j => j.Method.Name == "DownloadMediaFile" && ((MediaFile)j.Args[0]).EntryId == first.Id);
            new MediaFileManager().DownloadMediaFile((MediaFile)download.Args[0], (string)download.Args[1]);
            // The file lands under the media path in a folder per form and then a yyyyMM folder
            // from local time.
            Assert.Equal("jpeg bytes", File.ReadAllText(Path.Combine(Configs.MediaPath, externalId, DateTime.Now.ToString("yyyyMM"), "photo.jpg")));

            PublishEntry(Entry(design, DateTime.UtcNow, "second"));
            DataSync.SyncForm(externalId);

            // The second sync fetches only the entry received after the stored date. Four rows
            // means two entries of two items each, with the first entry not stored twice.
            Assert.Equal(4, Rows(table, "SELECT * FROM [" + table + "]").Count);
        }

        [Fact]
        public void SaveFormEntrySafe_stores_one_entry_and_fails_for_a_form_the_Platform_lacks()
        {
            Start();
            var design = Design("Saved " + Guid.NewGuid().ToString("N").Substring(0, 6));
            PublishForm(design);
            var table = "frm_" + design.ExternalId.Replace(" ", "_");

            // Saving one entry creates the form's table when needed and writes the entry's two
            // rows.
            DataSync.SaveFormEntrySafe(Entry(design, DateTime.UtcNow, "one"));

            Assert.Equal(2, Rows(table, "SELECT * FROM [" + table + "]").Count);
            // One saved entry leaves the form's sync date alone: entries before it are still to fetch.
            Assert.Equal(new DateTime(1990, 1, 1), PlatformConfig.GetLastSyncDate(PlatformSyncAppHost.ControlDbFactory, Configs.ProviderId, design.ExternalId));
            var unknown = Entry(Design("Unknown"), DateTime.UtcNow, "lost");
            // The Platform has no "Unknown" design, so the save fails. The message starts with the
            // entry's id.
            var error = Assert.Throws<Exception>(() => DataSync.SaveFormEntrySafe(unknown));
            Assert.StartsWith("Failed to save form entry " + unknown.Id, error.Message);
        }

        [Fact]
        public void A_missing_media_file_fails_and_counts_its_attempts_and_a_refused_key_fails()
        {
            Start();
            var missing = new MediaFile { EntryId = Guid.NewGuid(), Filename = "none.jpg" };
            var error = Assert.Throws<Exception>(() => new MediaFileManager().DownloadMediaFile(missing, Path.GetTempPath()));
            Assert.StartsWith("Unable to download media file", error.Message);
            // Each failed download is recorded. The second call for the same file raises its
            // attempt count to 2, found by the entry id within its URL.
            Assert.Throws<Exception>(() => new MediaFileManager().DownloadMediaFile(missing, Path.GetTempPath()));
            var attempts = DataSync.GetFailedMediaFileAttempts(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
            Assert.Equal(2, attempts.Single(m => m.Url.Contains(missing.EntryId.ToString())).Attempt);

            // The settings collection is read-only, so reflection opens it to swap the integration
            // key. The finally block restores the key even if the assertion fails.
            var settings = (NameValueCollection)typeof(Configs).GetField("AppSettings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            var key = settings["IntegrationKey"];
            settings["IntegrationKey"] = "wrong-key";
            try
            {
                int total;
                var refused = Assert.Throws<WebException>(() => DataSync.GetUnprocessedFormEntries("Site Visit", DateTime.UtcNow, 0, 10, out total));
                // The Platform refuses the wrong key with Unauthorized, read from the
                // WebException's response.
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
            }
            finally
            {
                settings["IntegrationKey"] = key;
            }
        }

        [Fact]
        public void Sync_stays_off_until_billing_answers_paid()
        {
            Start();
            var monitoring = JobStorage.Current.GetMonitoringApi();
            try
            {
                // Billing starts unpaid, so initialising leaves sync off, and SyncFormEntries
                // enqueues nothing, which keeps the default queue's count unchanged.
                DataSync.InitialiseSync();
                var queued = monitoring.EnqueuedCount("default");
                DataSync.SyncFormEntries();
                Assert.False(PlatformConfig.SyncEnabled());
                Assert.Equal(queued, monitoring.EnqueuedCount("default"));

                // Billing now answers paid. Initialising again turns sync on, and SyncFormEntries
                // then enqueues SyncFormSafe jobs.
                SetBilling(true);
                DataSync.InitialiseSync();
                DataSync.SyncFormEntries();

                Assert.True(PlatformConfig.SyncEnabled());
                // Job keys are numeric ids. Sorted by number, the last two SyncFormSafe jobs are
                // the newest, one per configured form, "Site Visit" and then "Audit".
                var jobs = monitoring.EnqueuedJobs("default", 0, 1000).OrderBy(j => long.Parse(j.Key)).Select(j => j.Value.Job).Where(j => j.Method.Name == "SyncFormSafe").ToList();
                Assert.Equal(new[] { "Site Visit", "Audit" }, jobs.Skip(jobs.Count - 2).Select(j => (string)j.Args[0]));
                Assert.Equal(queued + 2, monitoring.EnqueuedCount("default"));
            }
            finally
            {
                // Billing is reset to unpaid for the tests that follow.
                SetBilling(false);
            }
        }
    }
}
