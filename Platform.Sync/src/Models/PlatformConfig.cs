/*
 * Holds each provider's sync settings in one cached, database-stored object. Its list tracks, per
 * external id, when data was last synced and last received. Get finds or creates that object. The
 * date helpers read or change one list entry and write the whole object back through Update, which
 * also refreshes the cache. The read helpers create a missing entry, but the update helpers expect
 * one to exist, so for a new external id a read must come first. A static SyncConfig switches sync
 * on or off for the whole process.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Linq;
using Platform.Sync.Cache;
using Platform.Sync.Clients;
using ServiceStack.OrmLite;
using System.Data;
using ServiceStack.ServiceClient.Web;
using System.Web;
using System.Web.Mvc;

namespace Platform.Sync.Models
{
    public class PlatformConfig : ICacheable
    {
        public Guid Id { get; set; }
        public int ProviderId { get; set; }
        public List<FormSyncConfig> FormSyncConfig { get; set; }

        public static PlatformConfig Get(IDbConnectionFactory dbFact, int providerId)
        {
            var config = CacheManager.Get<PlatformConfig>(GetCacheKey(providerId));

            // A row read from the database here is returned without being cached; only a newly
            // created object is cached, by Add.
            if (config == null)
            {
                dbFact.Run(conn => { config = conn.FirstOrDefault<PlatformConfig>("ProviderId = {0}", providerId); });

                if (config == null)
                {
                    config = new PlatformConfig
                    {
                        Id = Guid.NewGuid(),
                        FormSyncConfig = new List<FormSyncConfig>(),
                        ProviderId = providerId,
                    };

                    // Replaces the empty list set just above with another empty list of capacity
                    // one before the insert.
                    config.FormSyncConfig = new List<FormSyncConfig>(1);
                    config.Add(dbFact);
                }
            }

            return config;
        }

        public void Update(IDbConnectionFactory dbFact)
        {
            dbFact.Run(conn =>
            {
                conn.Update<PlatformConfig>(this);
            });
            CacheManager.Set<PlatformConfig>(this);
        }

        private void Add(IDbConnectionFactory dbFact)
        {
            dbFact.Run(conn =>
            {
                conn.Insert<PlatformConfig>(this);
            });

            CacheManager.Set<PlatformConfig>(this);
        }

        public static DateTime GetLastSyncDate(IDbConnectionFactory dbFact, int providerId, string externalId)
        {
            var config = PlatformConfig.Get(dbFact, providerId);
            var fsc = config.FormSyncConfig;
            // This fixed default is returned when the external id has no entry yet, for example on
            // a provider's first sync.
            var dt = new DateTime(1990, 1, 1);
            var c = fsc.Where(sc => sc.ExternalId == externalId).FirstOrDefault();
            if (c == null)
            {
                // The new entry is saved at once, so a later UpdateLastSyncDate for this external
                // id finds it.
                config.FormSyncConfig.Add(new FormSyncConfig { ExternalId = externalId, LastSyncTime = new DateTime(1990, 1, 1), LastReceivedTime = new DateTime(1990, 1, 1) });
                config.Update(dbFact);
            }
            else
            {
                dt = c.LastSyncTime;
            }
            return dt;
        }

        public static void UpdateLastSyncDate(IDbConnectionFactory dbFact, int providerId, string externalId, DateTime? fetchStart = null)
        {
            var config = PlatformConfig.Get(dbFact, providerId);
            // The time is set back 2 minutes from the start of the fetch (UTC now if not given), so
            // the next sync window overlaps the last one. An entry must exist already, or this throws
            // NullReferenceException.
            config.FormSyncConfig.Where(sc => sc.ExternalId == externalId).FirstOrDefault().LastSyncTime = (fetchStart ?? DateTime.UtcNow).AddMinutes(-2);
            
            config.Update(dbFact);
        }

        public static DateTime LastReceivedDate(IDbConnectionFactory dbFact, int providerId, string externalId)
        {
            var config = PlatformConfig.Get(dbFact, providerId);
            var fsc = config.FormSyncConfig;
            // Same default as in GetLastSyncDate; a new entry gets both of its times set to it.
            var ldt = new DateTime(1990, 1, 1);
            var c = fsc.Where(sc => sc.ExternalId == externalId).FirstOrDefault();
            if (c == null)
            {
                config.FormSyncConfig.Add(new FormSyncConfig { ExternalId = externalId, LastSyncTime = new DateTime(1990, 1, 1), LastReceivedTime = new DateTime(1990, 1, 1) });
                config.Update(dbFact);
            }
            else
            {
                ldt = c.LastReceivedTime;
            }
            return ldt;
        }

        public static void UpdateLastReceivedDate(IDbConnectionFactory dbFact, int providerId, string externalId, DateTime lastReceivedDate)
        {
            var config = PlatformConfig.Get(dbFact, providerId);
            // Like UpdateLastSyncDate, this throws NullReferenceException unless LastReceivedDate
            // or GetLastSyncDate has already created the entry.
            config.FormSyncConfig.Where(sc => sc.ExternalId == externalId).FirstOrDefault().LastReceivedTime = lastReceivedDate;
            config.Update(dbFact);
        }

        /// <summary>
        /// Must be assigned before SyncEnabled is called, or that call throws
        /// NullReferenceException.
        /// </summary>
        public static SyncConfig SyncConfig;

        public static bool SyncEnabled()
        {
            return SyncConfig.Enabled;
        }

        public static string GetCacheKey(int providerId)
        {
            // Example: provider 7 gives "config7".
            return "config" + providerId;
        }

        public string GetCacheKey()
        {
            return "config" + ProviderId;
        }

        public bool HasValidId()
        {
            return Id != Guid.Empty;
        }
    }

    public class FormSyncConfig
    {
        /// <summary>
        /// Matched by exact, case-sensitive string equality in the lookups above.
        /// </summary>
        public string ExternalId { get; set; }
        public DateTime LastSyncTime { get; set; }
        public DateTime LastReceivedTime { get; set; }
    }

    public class SyncConfig
    {
        public bool Enabled { get; set; }
        public bool Verbose { get; set; }
    }
}
