/*
 * Request and response shapes for a billing update: the request carries this server's ids,
 * activation date, own URL and version, and the response returns two on/off flags.
 */
using System;
using Platform.ServiceModel.External;
using ServiceStack;

namespace Platform.Sync.Data
{
    /// <summary>
    /// Used to update Fendavex for billing purposes
    /// </summary>
    public class SyncBillingDto
    {
        public Guid Guid { get; set; }

        public Guid ServerId { get; set; }

        public DateTime? ActivationDate { get; set; }

        public string SelfUrl { get; set; }

        public string Version { get; set; }
    }

    public class SyncBillingDtoResponse
    {
        public bool Enabled { get; set; }

        public bool VerboseLogging { get; set; }
    }

}
