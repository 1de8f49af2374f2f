/*
 * Describes the task search request and its response: STaskSearch filters tasks by a date range
 * and optional user, status and external id values, and STaskSearchResponse returns the matches as
 * STasks.
 */
using System;
using System.Runtime.Serialization;
using ServiceStack.ServiceHost;
using ServiceStack.Text;

namespace Platform.ServiceModel.External
{
    public class STaskSearch : ExternalProviderSearchDto, IReturn<STaskSearchResponse>
    {
        [DataMember]
        public string UserEmail { get; set; }

        [DataMember]
        public string UserExternalId { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public DateTime FromDate { get; set; }

        [DataMember]
        public DateTime ToDate { get; set; }

        [DataMember]
        public string ExternalId { get; set; }

        public override string ToLogString()
        {
            // Both dates are value types and are always included; each string filter below is
            // appended with its label only when not null, so with just Status set to Sent the text
            // ends in ", Status: Sent".
            var log = "FromDate: {0}, ToDate: {1}".FormatWith(FromDate, ToDate);
            if (UserEmail != null)
                log += ", UserEmail: " + UserEmail;
            if (UserExternalId != null)
                log += ", UserExternalId: " + UserExternalId;
            if (Status != null)
                log += ", Status: " + Status;
            if (ExternalId != null)
                log += ", ExternalId: " + ExternalId;
            return log;
        }
    }

    public class STaskSearchResponse : ExternalSearchDtoResponse
    {
        [DataMember]
        public STasks STasks { get; set; }
    }
}
