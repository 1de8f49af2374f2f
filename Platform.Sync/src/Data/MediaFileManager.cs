/*
 * Downloads the media files of synced entries into a local folder through scheduled Hangfire jobs.
 * ScheduleForDownload takes MediaFile records like those InsertFormEntries returns, creates a
 * monthly folder per externalId and queues one DownloadMediaFile job per file, a second apart.
 * Each job fetches its file over HTTP and writes it into that folder. If anything fails, the job
 * records the attempt in the control database and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Hangfire;
using Platform.ServiceModel.External;
using Platform.Sync.Attributes;
using Platform.Sync.Utils;
using ServiceStack;
using ServiceStack.OrmLite;
using ServiceStack.Text;

namespace Platform.Sync.Data
{
    public class MediaFileManager
    {

        public void ScheduleForDownload(string externalId, List<MediaFile> mediaFileQueries)
        {
            if (mediaFileQueries.Count() > 0)
            {
                var approxTimePerDownload = TimeSpan.FromSeconds(1);
                var delay = TimeSpan.Zero;
                // The folder is MediaPath/externalId/yyyyMM by local time at scheduling. The path
                // travels with each job, so a job that runs later still writes to this month's
                // folder.
                var month = DateTime.Now.ToString("yyyyMM");
                var directory = Path.Combine(Configs.MediaPath, externalId, month);
                Directory.CreateDirectory(directory);
                foreach (var mediaFileQuery in mediaFileQueries)
                {
                    // Each download starts one slot after the one before.
                    delay += approxTimePerDownload;
                    // Hangfire stores the call and its arguments with the job, so mediaFileQuery
                    // and directory are fixed here. With three files the delays are 1 s, 2 s and 3
                    // s.
                    BackgroundJob.Schedule(() => DownloadMediaFile(mediaFileQuery, directory), delay);
                }
            }

        }
        
        /// <summary>
        /// Any failure ends in a throw, so the job is marked failed rather than succeeded.
        /// </summary>
        [ExponentialBackOffRetry]
        public void DownloadMediaFile(MediaFile mediaFile, string directory)
        {
            var filename = mediaFile.Filename;
            // A value such as "a.jpg|..." keeps only the part before the first '|'.
            if (filename.Contains("|"))
                filename = filename.Substring(0, filename.IndexOf("|"));
            var mediaFilePath = $"{Configs.SyncUrl}/api/v1{HelperFunctions.GetMediaFileUrl(Configs.IntegrationKey, Configs.ProviderId, mediaFile.EntryId, filename)}";
            try
            {
                var outPath = Path.Combine(directory, filename);
                // The trailing separator stops a sibling folder from passing the prefix test: with
                // directory C:\m\x, the path C:\m\xy\f.jpg starts with C:\m\x but not with
                // C:\m\x\. A name like ..\f.jpg resolves above the folder and is refused through
                // the same catch as a failed download.
                var baseDir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(outPath).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Media file name {filename} resolves outside {directory}");
                }

                // Any existing file is deleted only after the bytes arrive, so a failed fetch
                // leaves the earlier copy in place.
                var bytes = mediaFilePath.GetBytesFromUrl();

                if (File.Exists(outPath))
                {
                    File.Delete(outPath);
                }
                File.WriteAllBytes(outPath, bytes);
                if (Utils.Configs.Verbose)
                {
                    Logger.LogMessageToFile(this.GetType().Name, "DownloadMediaFile",
                                            $"Write {mediaFilePath} {bytes.Length} bytes to {outPath}");
                }
            }
            catch (Exception e)
            {
                // One row per Url counts the failed attempts; the logs API reads it.
                PlatformSyncAppHost.ControlDbFactory.Run(conn =>
                {
                    using (var cmd = ((conn as OrmLiteConnection).DbConnection as SqlConnection).CreateCommand())
                    {
                        // Tries an update first and inserts when no row matched. The first failure
                        // for a Url creates Attempt 1, and later failures add one and replace
                        // ExceptionLog and LastAttempt, which is in UTC.
                        cmd.CommandText = "UPDATE [dbo].[MediaRetryAttempts] SET Attempt = Attempt + 1, ExceptionLog = @error, LastAttempt = @at WHERE Url = @url";
                        cmd.Parameters.AddWithValue("@url", mediaFilePath);
                        cmd.Parameters.AddWithValue("@error", e.ToString());
                        cmd.Parameters.AddWithValue("@at", DateTime.UtcNow);
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            cmd.CommandText = "INSERT INTO [dbo].[MediaRetryAttempts] (Url, Attempt, ExceptionLog, LastAttempt) VALUES (@url, 1, @error, @at)";
                            cmd.ExecuteNonQuery();
                        }
                    }
                });
                // The message names only the Url; the full exception text is kept in ExceptionLog.
                throw new Exception($"Unable to download media file {mediaFilePath}");
            }
        }
    }
}
