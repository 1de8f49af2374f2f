/*
 * Defines the form entry contracts. FormEntryRaw is one entry with user details, location, start,
 * received and complete times, and its answers as an XML element or a JSON object. FormEntriesRaw
 * is a provider-scoped, paged search request with an Id plus form code, version and date range
 * criteria, and it returns FormEntriesRawResponse. MediaFile names a file by entry and filename,
 * and FormEntryREST wraps a raw entry with a provider and key. FormEntryFull carries the same
 * entry fields, with its answers as a nested Answer tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml.Linq;

using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Text;


namespace Platform.ServiceModel.External
{
    [DataContract(Namespace = "")]
    public class FormEntryRaw : IExternalProviderDto, IExternalDto
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string FormCode { get; set; }

        [DataMember]
        public int FormVersion { get; set; }

        [DataMember]
        public string UserExternalId { get; set; }

        [DataMember]
        public string UserFirstName { get; set; }

        [DataMember]
        public string UserLastName { get; set; }

        [DataMember]
        public string UserEmail { get; set; }

        [DataMember]
        public double Latitude { get; set; }

        [DataMember]
        public double Longitude { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime ReceivedTime { get; set; }

        [DataMember]
        public DateTime CompleteTime { get; set; }

        /// <summary>
        /// The answers have two members, AnswersXml and AnswersJson, so an entry can carry them in
        /// either form.
        /// </summary>
        [DataMember]
        public XElement AnswersXml { get; set; }

        [DataMember]
        public JsonObject AnswersJson { get; set; }

        /// <summary>
        /// Has no [DataMember], so serializers that honour the data contract leave it out of the
        /// payload.
        /// </summary>
        public string XmlData { get; set; }

        [DataMember]
        public string IntegrationKey { get; set; }

        [DataMember]
        public int ProviderId { get; set; }

        /// <summary>
        /// Uses string.Format with the current culture, giving "Id: " followed by the Guid in its
        /// default hyphenated form.
        /// </summary>
        public string ToLogString()
        {
            return string.Format("Id: {0}", Id);
        }
    }

    [DataContract(Namespace = "")]
    public class FormEntryRawResponse
    {
        [DataMember]
        public FormEntryRaw Entry { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }


    /// <summary>
    /// Inherits ProviderId, IntegrationKey, PageNo and PageSize. When a request omits them, the
    /// DateTime members default to DateTime.MinValue and Id defaults to Guid.Empty.
    /// </summary>
    [DataContract(Namespace = "")]
    public class FormEntriesRaw : ExternalProviderSearchDto, IReturn<FormEntriesRawResponse>
    {
        [DataMember]
        public string FormCode { get; set; }

        [DataMember]
        public int FormVersion { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public DateTime FromDate { get; set; }

        [DataMember]
        public DateTime ToDate { get; set; }

        /// <summary>
        /// Chooses the log text by Id. Any non-empty Guid gives only "Id: ...". Guid.Empty gives
        /// the form criteria instead: FormCode "F1" with version 2 gives "FormCode: F1, Version: 2,
        /// FromDate: ..., ToDate: ...", with the dates formatted in the current culture.
        /// </summary>
        public override string ToLogString()
        {
            string criteria = string.Empty;
            if (Id != Guid.Empty)
            {
                criteria = string.Format("Id: {0}", Id);
            }
            else
            {
                criteria = "FormCode: {0}, Version: {1}, FromDate: {2}, ToDate: {3}".FormatWith(FormCode, FormVersion, FromDate, ToDate);
            }
            return criteria;
        }
    }

    [DataContract(Namespace = "")]
    public class FormEntriesRawResponse : ExternalSearchDtoResponse
    {
        /// <summary>
        /// ApiMember only feeds the API metadata, where it describes Entries as a body array of
        /// FormEntryRaw.
        /// </summary>
        [ApiMember(Name = "Entries", Description = "List of form entries found, if any", ParameterType = "body", DataType = "Array[FormEntryRaw]")]
        [DataMember]
        public List<FormEntryRaw> Entries { get; set; }
    }

    //Used to return the Media File
    [DataContract(Namespace = "")]
    public class MediaFile : IExternalProviderDto, IExternalDto
    {
        [DataMember]
        public int ProviderId { get; set; }

        [DataMember]
        public string IntegrationKey { get; set; }

        [DataMember]
        public Guid EntryId { get; set; }

        [DataMember]
        public string Filename { get; set; }

        /// <summary>
        /// Logs both identifying values: the EntryId Guid followed by, for example, "Filename:
        /// photo.jpg".
        /// </summary>
        public string ToLogString()
        {
            return "EntryId: {0}, Filename: {1}".FormatWith(EntryId, Filename);
        }
    }

    /// <summary>
    /// Carries only ResponseStatus; no file content is a member of this contract.
    /// </summary>
    [DataContract(Namespace = "")]
    public class MediaFileResponse
    {
        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    /// <summary>
    /// This is the DTO that the Platform internal REST endpoint uses to receive data
    /// </summary>
    [DataContract(Name = "FormEntry", Namespace = "")]
    public class FormEntryREST
    {
        /// <summary>
        /// ProviderId and IntegrationKey appear here and again inside Entry, so the wrapper and the
        /// entry each carry their own values.
        /// </summary>
        [DataMember]
        public int ProviderId { get; set; }

        [DataMember]
        public string IntegrationKey { get; set; }

        [DataMember]
        public FormEntryRaw Entry { get; set; }
    }

    /// <summary>
    /// Holds the same entry fields as FormEntryRaw, without the provider, the key and the XML and
    /// JSON answer members; its answers are an Answers list instead.
    /// </summary>
    [DataContract(Namespace = "")]
    public class FormEntryFull
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string FormCode { get; set; }

        [DataMember]
        public int FormVersion { get; set; }

        [DataMember]
        public string UserExternalId { get; set; }

        [DataMember]
        public string UserFirstName { get; set; }

        [DataMember]
        public string UserLastName { get; set; }

        [DataMember]
        public string UserEmail { get; set; }

        [DataMember]
        public double Latitude { get; set; }

        [DataMember]
        public double Longitude { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime ReceivedTime { get; set; }

        [DataMember]
        public DateTime CompleteTime { get; set; }

        [DataMember]
        public Answers Answers { get; set; }
    }

    /// <summary>
    /// Serializes as an Answers element whose items are named Answer.
    /// </summary>
    [CollectionDataContract(Name = "Answers", ItemName = "Answer", Namespace = "")]
    public class Answers : List<Answer> { }

    [DataContract(Namespace = "")]
    public class Answer
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Value { get; set; }

        /// <summary>
        /// Each Answer can hold its own Answers list, so answers can nest to any depth; a leaf can
        /// leave this null.
        /// </summary>
        [DataMember]
        public Answers Answers { get; set; }
    }
}
