/*
 * Keeps a form's screen design available through three tiers: the cache, the database row, and the
 * remote screen API. Get reads them in that order and stops at the first design whose status is
 * not test. A design fetched remotely is written back to the database and the cache. Update and
 * Add each write the row first and then refresh the cache. The static cache key matches the
 * instance key for the same provider and form.
 */
#pragma warning disable 1591
using System;
using Platform.Sync;
using Platform.Sync.Clients;
using ServiceStack.OrmLite;
using ServiceStack.DataAnnotations;
using Platform.Sync.Cache;
using Platform.ServiceModel.External;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Net.Http;
using System.Linq;
using System.Web.Http;
using Platform.Integration;

namespace Platform.Sync.Models
{
    public class FormScreenDesign : ICacheable
    {
        public int ProviderId { get; set; }
        public string ExternalId { get; set; }
        public int Version { get; set; }
        [PrimaryKey]
        public Guid FormId { get; set; }
        public FormScreenDto Design { get; set; }

        public static FormScreenDesign Get(IDbConnectionFactory dbFact, int providerId, Guid formId)
        {
            var screenDesign = CacheManager.Get<FormScreenDesign>(GetCacheKey(providerId, formId));
            // isTest is null when nothing is cached or the cached object has no design, and
            // GetValueOrDefault then treats it as not a test.
            var isTest = screenDesign?.Design?.Status.Equals("test", StringComparison.InvariantCultureIgnoreCase);
            if (!isTest.GetValueOrDefault() && screenDesign != null)
            {
                return screenDesign;
            }

            dbFact.Run(conn =>
            {
                // The row is looked up by FormId alone; the provider id is not part of the filter.
                screenDesign = conn.FirstOrDefault<FormScreenDesign>("FormId = {0}", formId);
                isTest = screenDesign?.Design?.Status.Equals("test", StringComparison.InvariantCultureIgnoreCase);
            });

            // When the stored row is a test design, it is fetched again and the stored row is
            // updated.
            if (isTest.GetValueOrDefault() || screenDesign == null)
            {
                var query = new FormScreenDto {Id = formId};
                query.CompanyId = providerId;
                // A fresh object replaces whatever was loaded, so if the remote call returns no
                // design, an object without one is still cached and returned below.
                screenDesign = new FormScreenDesign {FormId = formId, ProviderId = providerId};
                var result = RestClient.Get<FormScreenDtoResponse, FormScreenDto>(query,
                    "api/v2/screen/form");


                if (result.FormScreen != null)
                {
                    screenDesign.Design = result.FormScreen;
                    screenDesign.ExternalId = screenDesign.Design.ExternalId;
                    // A test row already exists, so it is updated; otherwise there was no row and
                    // one is inserted.
                    if (isTest.GetValueOrDefault()) screenDesign.Update(dbFact);
                    else screenDesign.Add(dbFact);
                }
            }

            CacheManager.Set<FormScreenDesign>(screenDesign);

            return screenDesign;
        }

        public void Update(IDbConnectionFactory dbFact)
        {
            dbFact.Run(conn =>
            {
                conn.Update<FormScreenDesign>(this);
            });
            CacheManager.Set<FormScreenDesign>(this);
        }

        private void Add(IDbConnectionFactory dbFact)
        {
            dbFact.Run(conn =>
            {
                conn.Insert<FormScreenDesign>(this);
            });

            CacheManager.Set<FormScreenDesign>(this);
        }

        public static string GetCacheKey(int providerId, Guid formId)
        {
            // Example: provider 12 gives "formdesign12" followed by the Guid's default hyphenated
            // text.
            return "formdesign" + providerId + formId;
        }

        public string GetCacheKey()
        {
            return "formdesign" + ProviderId + FormId;
        }

        public bool HasValidId()
        {
            return Design != null && Design.Id != Guid.Empty;
        }
    }
}
