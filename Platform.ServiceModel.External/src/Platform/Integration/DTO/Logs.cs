/*
 * Defines the GET /v1/logs request and its response. LogRequest is scoped by provider and
 * integration key and carries two Guid values. It picks the log kinds with the TextLogs, HFLogs
 * and FailedMediaLogs flags and bounds them with StartDate and an optional EndDate. LogResponse
 * returns the text logs as one string and the HFLog and MediaLog entries as lists. It reports
 * problems in ErrorMessage rather than in a ResponseStatus.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using ServiceStack.ServiceHost;
using Platform.ServiceModel.External;
using Platform.ServiceModel;

namespace Platform.Integration.DTO
{
    [DataContract(Namespace = "")]
    [Route("/v1/logs", "GET")]
    public class LogRequest : IReturn<LogResponse>
    {
        [DataMember]
        public int ProviderId { get; set; }
        [DataMember]
        public string IntegrationKey { get; set; }

        [DataMember]
        public Guid ServerId { get; set; }

        [DataMember]
        public Guid SecretKey { get; set; }

        [DataMember]
        public bool TextLogs { get; set; }

        [DataMember]
        public bool HFLogs { get; set; }

        [DataMember]
        public bool FailedMediaLogs { get; set; }

        [DataMember]
        public DateTime StartDate { get; set; }

        /// <summary>
        /// StartDate defaults to DateTime.MinValue when omitted, while EndDate is nullable and can
        /// be left out entirely.
        /// </summary>
        [DataMember]
        public DateTime? EndDate { get; set; }
    }


    [DataContract(Namespace = "")]
    public class LogResponse
    {
        [DataMember]
        public string TextLogs { get; set; }

        [DataMember]
        public List<HFLog> HFLogs { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public List<MediaLog> MediaLogs { get; set; }
    }

    [DataContract(Namespace = "")]
    public class HFLog
    {
        [DataMember]
        public string Reason { get; set; }

        [DataMember]
        public DateTime CreatedAt { get; set; }

        [DataMember]
        public string Data { get; set; }
    }


    /// <summary>
    /// Holds a Url with an attempt number, the time of the last attempt and exception text, all as
    /// plain values.
    /// </summary>
    [DataContract(Namespace = "")]
    public class MediaLog
    {
        [DataMember]
        public DateTime LastAttempt { get; set; }

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public int Attempt { get; set; }

        [DataMember]
        public string Exception { get; set; }
    }
}
