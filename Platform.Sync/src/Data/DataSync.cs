/*
 * Moves form entries from the remote form service into local SQL tables and reads them back.
 * SyncFormEntries enqueues one Hangfire job per configured form id. SyncForm pages through entries
 * from that form's last sync date, groups them by form and has ProcessEntries fill a frm_ table
 * per form, then stores the new date. GenerateDataSources reads the tables back, and the remaining
 * queries report Hangfire and media download failures.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

using Hangfire;

using Platform.Integration;
using Platform.Integration.DTO;
using Platform.Sync;
using Platform.Sync.Attributes;
using Platform.Sync.Clients;
using Platform.Sync.Models;
using Platform.Sync.Utils;
using Platform.ServiceModel.External;
using ServiceStack;
using ServiceStack.OrmLite;

using Platform.Sync.ConnectionFactories;
using ServiceStack.ServiceClient.Web;

namespace Platform.Sync.Data
{
  public class DataSync
  {
    /// <summary>
    /// GenerateDataSources filters by user and by change time only when a table has these columns;
    /// every table ProcessEntries writes starts with formPrefix.
    /// </summary>
    public static string deleteCol = "_deleted";
    public static string lastUpdatedCol = "_lastUpdated";
    public static string userIdCol = "_userIds";
    public static string formPrefix = "frm_";

    public static void InitialiseSync()
    {
      // Sync starts disabled and quiet, so it stays off if the billing call below throws.
      PlatformConfig.SyncConfig = new SyncConfig { Enabled = false, Verbose = false };
      var request = new SyncBillingDto
      {
        // Hard code the sync guid.
        Guid = Guid.Parse("00000000000000000000000000000000"),
        ServerId = Configs.ServerId,
        ActivationDate = DateTime.UtcNow,
        SelfUrl = Configs.SyncSelfUrl,
        Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()
      };

      using (var client = new JsonServiceClient(string.Format("{0}/api/billing/sync", Configs.SyncBillingUrl)))
      {
        // Only the reply's two flags are kept, and they switch sync and verbose logging on or off.
        var response = client.Send<SyncBillingDtoResponse>("GET", string.Empty, request);
        PlatformConfig.SyncConfig.Enabled = response.Enabled;
        PlatformConfig.SyncConfig.Verbose = response.VerboseLogging;
      }
    }

    public static void SyncFormEntries()
    {
      if (!PlatformConfig.SyncEnabled())
        return;

      // Ids may be separated by commas, pipes or semicolons, and empty pieces are dropped:
      // "a|b;;c" gives a, b and c.
      var externalIds = Configs.ExternalIds.Split(new char[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries);

      for (var i = 0; i < externalIds.Length; i++)
      {
        var externalId = externalIds[i];
        // Each iteration has its own externalId, and Hangfire records the argument value when the
        // job is enqueued, so every job gets its own form id.
        BackgroundJob.Enqueue(() => SyncFormSafe(externalId));
      }
    }

    public static int TotalJobs()
    {
      var totalJobs = 0;
      PlatformSyncAppHost.ControlDbFactory.Run(conn =>
      {
        using (var cmd = ((conn as ServiceStack.OrmLite.OrmLiteConnection).DbConnection as SqlConnection).CreateCommand())
        {
          cmd.CommandText = "SELECT COUNT(Id) FROM [HangFire].[Job]";
          totalJobs = (int)cmd.ExecuteScalar();
        }
      });
      return totalJobs;
    }

    /// <summary>
    /// Hangfire holds a lock on this method while it runs, waiting up to 20 seconds to take it, so
    /// two syncs don't run at once. Failures are rethrown with the form id added and the original
    /// kept as the inner exception.
    /// </summary>
    [ExponentialBackOffRetry(Attempts = 0)]
    [DisableConcurrentExecution(20)]
    public static void SyncFormSafe(string externalId)
    {
      try
      {
        SyncForm(externalId);
      }
      catch (Exception ex)
      {
        throw new Exception(string.Format("Failed to sync form {0}. {1}", externalId, ex.Message), ex);
      }
    }

    /// <summary>
    /// Retrieves all entries since the last sync date
    /// Fills all entries into the Form tables regardless of whether the entry has been edited or not
    /// </summary>
    /// <param name="externalId"></param>
    public static void SyncForm(string externalId)
    {
      var controlDb = PlatformSyncAppHost.ControlDbFactory;

      var lastRetrievalDate = PlatformConfig.GetLastSyncDate(controlDb, Configs.ProviderId, externalId);
      var fetchStart = DateTime.UtcNow;
      var unprocessedFormEntries = GetUnprocessedFormEntries(externalId, lastRetrievalDate);

      // Groups are ordered by form id, so forms are stored in a fixed order, each with its own
      // screen design.
      var entryByForms = unprocessedFormEntries.GroupBy(entry => { return entry.FormId; }).OrderBy(grp => grp.Key).ToList();

      foreach (var formEntries in entryByForms)
      {
        var design = FormScreenDesign.Get(controlDb, Configs.ProviderId, formEntries.Key).Design;
        ProcessEntries(design, externalId, unprocessedFormEntries.Where(entry => { return entry.FormId == formEntries.Key; }).ToList());
      }

      // This runs only after every form has been stored. If anything above throws, the date is
      // left unchanged and the next run fetches from the same point. The new date is taken from the
      // start of the fetch, so entries that arrive while it pages are fetched next time.
      PlatformConfig.UpdateLastSyncDate(controlDb, Configs.ProviderId, externalId, fetchStart);
    }

    public static void ProcessEntries(FormScreenDto formScreen, string externalId, List<FormEntryDto> unprocessedEntries)
    {
      // A null list does nothing, while an empty list still reaches CreateOrUpdateTable.
      if (unprocessedEntries == null)
        return;

      var entryManager = new FormEntryManager(formScreen);
      // Spaces and hyphens become underscores and the prefix is added, so "site visit-2" becomes
      // "frm_site_visit_2".
      var tableName = externalId.Replace(" ", "_").Replace("-", "_");
      tableName = string.Format("{0}{1}", formPrefix, tableName);

      // The table is shaped to the form design before any rows go in.
      entryManager.CreateOrUpdateTable(tableName);
      var mediaFiles = entryManager.InsertFormEntries(tableName, unprocessedEntries);

      // The media files returned by the insert are only used when DownloadMedia is set, and then
      // MediaFileManager schedules them for download.
      if (Configs.DownloadMedia)
      {
        var mediaFileManager = new MediaFileManager();
        mediaFileManager.ScheduleForDownload(externalId, mediaFiles);
      }
    }

    public static List<FormEntryDto> GetUnprocessedFormEntries(string externalId, DateTime lastRetrievalDate)
    {
      var result = new List<FormEntryDto>();
      // Pages of 10 are requested until the entries received reach the reported total: with 25
      // rows, pages 0, 1 and 2 bring 10, 10 and 5. With 0 rows, one request is still made, because
      // the test comes after the first page.
      var take = 10;
      var pageNo = 0;
      var entryCount = 0;
      int totalRows;

      do
      {
        var resp = GetUnprocessedFormEntries(externalId, lastRetrievalDate, pageNo, take, out totalRows);
        result.AddRange(resp);

        pageNo++;
        entryCount += resp.Count;

        // Every page, the last one included, is followed by a 30-second wait, so three pages keep
        // the job busy for at least 90 seconds.
        Thread.Sleep(TimeSpan.FromSeconds(30));
      }
      while (entryCount < totalRows); 

      return result;
    }

    public static List<FormEntryDto> GetUnprocessedFormEntries(string externalId, DateTime lastRetrievalDate, int pageNo, int pageSize, out int totalRows)
    {
      var formEntrySearch = new FormEntrySearchDto();
      formEntrySearch.FormExternalId = externalId;
      formEntrySearch.FromDate = lastRetrievalDate;
      formEntrySearch.PageSize = pageSize;
      formEntrySearch.PageNo = pageNo;
      formEntrySearch.FormVersion = -1;
      var resp = RestClient.Search<FormEntrySearchDtoResponse, FormEntrySearchDto>(formEntrySearch, "api/v2/formentry/search");

      // TotalRows is the count over all pages, which the caller compares with the number of
      // entries received so far.
      totalRows = resp.TotalRows;
      return resp.Entries;
    }

    /// <summary>
    /// Save form entry is used to create a single entry. It does not update the form design.
    /// </summary>
    /// <param name="request"></param>
    [ExponentialBackOffRetry(Attempts = 3)]
    [DisableConcurrentExecution(20)]
    public static void SaveFormEntrySafe(FormEntryDto request)
    {
      try
      {
        SaveFormEntry(request);
      }
      catch (Exception ex)
      {
        throw new Exception(string.Format("Failed to save form entry {0} for {1} - {2}", request.Id, request.FormExternalId, ex.Message), ex);
      }
    }

    public static void SaveFormEntry(FormEntryDto request)
    {
      var controlDb = PlatformSyncAppHost.ControlDbFactory;
      PlatformConfig.GetLastSyncDate(controlDb, Configs.ProviderId, request.FormExternalId);
      // The design comes from the entry's FormId, and unlike SyncForm this path does not move the
      // last sync date.
      var design = FormScreenDesign.Get(controlDb, Configs.ProviderId, request.FormId).Design;

      var unprocessedEntries = new List<FormEntryDto>(1);
      unprocessedEntries.Add(request);

      ProcessEntries(design, request.FormExternalId, unprocessedEntries);
    }

    /// <summary>
    /// Builds one DSource per external id, using that id as the table name. When lastUpdated is set
    /// and both change columns exist, NewRows and DeletedRows hold changed and deleted rows and
    /// Rows is null. Otherwise Rows holds the whole user-filtered table and the other two are null.
    /// </summary>
    public static DSources GenerateDataSources(string[] externalIds, DateTime? lastUpdated, string[] userIds = null)
    {
      var dataSources = new DSources();
      PlatformSyncAppHost.DataDbFactory.Run(conn =>
      {
        var cn = (conn as ServiceStack.OrmLite.OrmLiteConnection).DbConnection as SqlConnection;
        foreach (var externalId in externalIds)
        {
          var columns = HelperFunctions.GetColumnNames(cn, externalId);
          var condition = " WHERE ";
          var query = "SELECT * FROM " + QuoteTableName(externalId);
          // The user filter applies only when the table has a _userIds column and ids were given;
          // rows whose _userIds is NULL always match.
          if (columns.ContainsKey(userIdCol) && userIds != null)
          {
            // Joining and splitting again breaks any element that holds commas into separate ids,
            // so {"a,b", "c"} gives a, b and c.
            var users = String.Join(",", userIds).Split(',');
            // Each id is trimmed, has its quotes doubled and is matched as one whole item of the
            // comma-separated list. Ids a and b give "_userIds IS NULL OR CONCAT(',', REPLACE(_userIds,
            // ' ', ''), ',') LIKE N'%,a,%' OR ... LIKE N'%,b,%'"; no ids give "_userIds IS NULL".
            var userIdQueryPart = String.Concat(users.Where(i => string.IsNullOrEmpty(i) == false).Select(i => "OR CONCAT(',', REPLACE(" + userIdCol + ", ' ', ''), ',') LIKE N'%," + i.Trim().Replace("'", "''") + ",%' ").ToArray());
            query = query + " WHERE (" + userIdCol + " IS NULL " + userIdQueryPart + ")";
            // Any later condition must join with AND, because the WHERE is already in place.
            condition = " AND ";
          }

          Rows existing = null;
          Rows newRecords = null;
          Rows deletedRecords = null;
          if (columns.ContainsKey(lastUpdatedCol) && columns.ContainsKey(deleteCol) && lastUpdated.HasValue)
          {
            // SqlFormat fills {0} and {1} with the values written as SQL literals.
            var changesQuery = query + condition + lastUpdatedCol + " >= {0} AND " + deleteCol + " = {1}";
            // The deleted flag picks the rows: false returns changed rows and true returns deleted
            // ones.
            newRecords = cn.GenRows(externalId, changesQuery.SqlFormat(lastUpdated.Value, false));
            deletedRecords = cn.GenRows(externalId, changesQuery.SqlFormat(lastUpdated.Value, true));
          }
          else
          {
            existing = cn.GenRows(externalId, query);
          }
          var dataSource = new DSource
          {
            Rows = existing,
            NewRows = newRecords,
            DeletedRows = deletedRecords,
            Id = externalId
          };
          dataSources.Add(dataSource);
        }
      });
      return dataSources;
    }

    private static string QuoteTableName(string tableName)
    {
      // Wraps the name in brackets and doubles any closing bracket, so "a]b" becomes "[a]]b]".
      return "[" + tableName.Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Returns Hangfire failed-state records that have a reason and were created between the two
    /// dates inclusive, newest first.
    /// </summary>
    public static List<HFLog> GetHangFireFailures(DateTime startDate, DateTime endDate)
    {
      var logs = new List<HFLog>();
      PlatformSyncAppHost.ControlDbFactory.Run(conn =>
      {
        using (var cmd = ((conn as ServiceStack.OrmLite.OrmLiteConnection).DbConnection as SqlConnection).CreateCommand())
        {
          // NOLOCK lets the read go ahead without waiting for locks held by running jobs.
          cmd.CommandText = @"SELECT Reason, CreatedAt, Data FROM [HangFire].[State] WITH (NOLOCK)
                                        WHERE Reason IS NOT NULL AND CreatedAt >= {0} AND CreatedAt <= {1}
                                        AND Name = 'Failed'
                                        ORDER BY CreatedAt DESC".SqlFormat(startDate, endDate);

          using (var reader = cmd.ExecuteReader())
          {
            while (reader.Read())
            {
              logs.Add(new HFLog
              {
                Reason = reader.GetString(0),
                CreatedAt = reader.GetDateTime(1),
                Data = reader.GetString(2)
              });
            }
          }
        }
      });

      return logs;
    }

    /// <summary>
    /// Reads media download retry records whose last attempt falls between the two dates inclusive,
    /// newest first.
    /// </summary>
    public static List<MediaLog> GetFailedMediaFileAttempts(DateTime startDate, DateTime endDate)
    {
      var logs = new List<MediaLog>();
      PlatformSyncAppHost.ControlDbFactory.Run(conn =>
      {
        using (var cmd = ((conn as ServiceStack.OrmLite.OrmLiteConnection).DbConnection as SqlConnection).CreateCommand())
        {
          cmd.CommandText = @"SELECT [Url]
                                          ,[Attempt]
                                          ,[ExceptionLog]
                                          ,[LastAttempt] 
                                        FROM [dbo].[MediaRetryAttempts] WITH (NOLOCK)
                                        WHERE LastAttempt >= {0} AND LastAttempt <= {1}
                                        ORDER BY LastAttempt DESC".SqlFormat(startDate, endDate);

          using (var reader = cmd.ExecuteReader())
          {
            while (reader.Read())
            {
              // A row that can't be read as these types, such as one with a NULL column, is
              // skipped and reading goes on.
              try
              {
                logs.Add(new MediaLog
                {
                  Url = reader.GetString(0),
                  Attempt = reader.GetInt32(1),
                  Exception = reader.GetString(2),
                  LastAttempt = reader.GetDateTime(3)
                });
              }
              catch (Exception)
              { }
            }
          }
        }
      });

      return logs;
    }
  }
}
