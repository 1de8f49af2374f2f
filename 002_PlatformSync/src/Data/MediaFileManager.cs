using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hangfire;
using Platform.ServiceModel.External;
using Platform.Sync.Attributes;
using Platform.Sync.Utils;
using ServiceStack;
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
                var start = DateTime.Now.ToString("yyyyMM");
                var directory = Path.Combine(Configs.MediaPath, externalId, start);
                Directory.CreateDirectory(directory);
                foreach (var mediaFileQuery in mediaFileQueries)
                {
                    BackgroundJob.Schedule(() => DownloadMediaFile(mediaFileQuery, directory), approxTimePerDownload);
                }
            }

        }
        
        [ExponentialBackOffRetry]
        public void DownloadMediaFile(MediaFile mediaFile, string directory)
        {
            var filename = mediaFile.Filename;
            if (filename.Contains("|"))
                filename = filename.Substring(0, filename.IndexOf("|"));
            var mediaFilePath = $"{Configs.SyncUrl}/api/v1{HelperFunctions.GetMediaFileUrl(Configs.IntegrationKey, Configs.ProviderId, mediaFile.EntryId, filename)}";
            try
            {
                var outPath = Path.Combine(directory, filename);
                var baseDir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(outPath).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Media file name {filename} resolves outside {directory}");
                }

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
                throw new Exception($"Unable to download media file {mediaFilePath}");
            }
        }
    }
}
