using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Platform.ServiceModel.External
{
    /// <summary>
    /// A external interface Form Entry object.
    /// 
    /// Representation of a FormEntryDto.
    /// 
    /// Contains a list of FormEntryAnswerDtos.
    /// </summary>
    [DataContract(Name = "FormEntry", Namespace = "")]
    public class FormEntryDto : ExternalCompanyDto
    {
        /// <summary>
        /// The platform populated identifier.
        /// </summary> 
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// The platform identifier of the Form this entry was made with
        /// </summary>
        [DataMember]
        public Guid FormId { get; set; }
        
        /// <summary>
        /// The external identifier of the Form this entry was made with
        /// </summary>
        [DataMember]
        public string FormExternalId { get; set; }
        
        /// <summary>
        /// The version of the Form this Form Entry was made with
        /// </summary>
        [DataMember]
        public int FormVersion { get; set; }
        
        /// <summary>
        /// The platform identifier of the device used to complete the form.
        /// </summary>
        [DataMember]
        public Guid DeviceId { get; set; }
        
        /// <summary>
        /// User's first name
        /// </summary>
        [DataMember]
        public string UserFirstName { get; set; }

        /// <summary>
        /// User's last name
        /// </summary>
        [DataMember]
        public string UserLastName { get; set; }

        /// <summary>
        /// User's email address
        /// </summary>
        [DataMember]
        public string UserEmail { get; set; }

        /// <summary>
        /// Users's external identifier
        /// </summary>
        [DataMember]
        public string UserExternalId { get; set; }
        
        /// <summary>
        /// Geo-Latitude coordinate in decimal format
        /// </summary>
        [DataMember]
        public double Latitude { get; set; }

        /// <summary>
        /// Geo-Longitude coordinate in decimal format
        /// </summary>
        [DataMember]
        public double Longitude { get; set; }

        /// <summary>
        /// Time the Platform received the first Form Entry POST
        /// </summary>
        [DataMember]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Time the Platform received a complete Form Entry in the POST
        /// </summary>
        [DataMember]
        public DateTime CompleteTime { get; set; }

        /// <summary>
        /// Time the Platform received the full Form Entry POST
        /// </summary>
        [DataMember]
        public DateTime ReceivedTime { get; set; }

        /// <summary>
        /// Answers associated with the Form Entry
        /// </summary>
        [DataMember]
        public FormEntryAnswerDtos Answers { get; set; }

        /// <summary>
        ///  Summary string used in the logs
        /// </summary>
        /// <returns> Summary string used in the logs</returns>
        public string ToLogString()
        {
            // Only the platform Id is logged, so the user's names, email and the answers in this
            // entry stay out of the log line.
            return "Id: " + Id;
        }
    }

    /// <summary>
    /// An inbound Entry POST for external interface consumption
    /// </summary>
    [DataContract(Name = "FormEntryRich", Namespace = "")]
    public class FormEntryRichPOST : ExternalCompanyDto
    {
        /// <summary>
        /// The posted entry travels nested under Entry, and the company data comes from the
        /// ExternalCompanyDto base, so a handler reads both the wrapper and the inner FormEntryDto.
        /// </summary>
        [DataMember]
        public FormEntryDto Entry { get; set; }
    }

    /// <summary>
    ///     Form Entry RESTful call response message
    /// </summary>
    [DataContract(Namespace = "")]
    public class FormEntryRichResponse
    {
        /// <summary>
        /// The Form Entry that was calculated from the inbound Form Entry POST
        /// </summary>
        [DataMember]
        public FormEntryDto Entry { get; set; }

        // Normally returns null if all ok
        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    /// <summary>
    /// A list of FormEntryAnswerDtos
    /// </summary>
    [CollectionDataContract(Name = "Answers", ItemName = "Answer", Namespace = "")]
    public class FormEntryAnswerDtos : List<FormEntryAnswerDto>
    {
    }

    /// <summary>
    /// A representation of the answers associated with a Flex Entry
    /// </summary>
    [DataContract(Name = "Answer", Namespace = "")]
    public class FormEntryAnswerDto
    {
        /// <summary>
        /// The name of the Flex Field associated with the answer
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The type of the Answer
        /// </summary>
        [DataMember]
        public FormElementType Type { get; set; }

        /// <summary>
        /// The value of the answer
        /// </summary>
        [DataMember]
        public string Value { get; set; }
        
        /// <summary>
        /// A list of answers associated with this answer. Only applies to Repeat Groups.
        /// </summary>
        [DataMember]
        public FormEntryAnswerDtos Answers { get; set; }
    }

    /// <summary>
    /// A wrapped Dto of Form Entry object for external interface response.
    /// </summary>
    [DataContract(Name = "FormEntryResponse", Namespace = "")]
    public class FormEntryDtoResponse : ExternalDtoResponse
    {
        /// <summary>
        /// FormEntry Dto object returned to caller.
        /// </summary>
        [DataMember]
        public FormEntryDto Entry { get; set; }
    }

    /// <summary>
    /// An external interface search object.
    /// 
    /// Search parameters for find Form Entries
    /// </summary>
    [DataContract(Name = "FormEntrySearch", Namespace = "")]
    public class FormEntrySearchDto : ExternalCompanySearchDto, IReturn<FormEntrySearchDtoResponse>
    {
        /// <summary>
        /// Form's external identifier the new Entries were completed with
        /// </summary>
        [DataMember]
        public string FormExternalId { get; set; }
        
        /// <summary>
        /// Form's version the new Entries were completed with
        /// </summary>
        [DataMember]
        public int FormVersion { get; set; }

        /// <summary>
        /// Form's platform id the new Entries were completed with
        /// </summary>
        [DataMember]
        public Guid FormId { get; set; }

        /// <summary>
        /// Find Form Entries with a Server Updated Date starting at this date and time. 
        /// This is used when polling for the most recently updated Entries. All times are UTC.
        /// </summary>
        [DataMember]
        public DateTime FromDate { get; set; }

        /// <summary>
        /// Find Form Entries with a Server Updated Date before this date and time.
        /// </summary>
        [DataMember]
        public DateTime ToDate { get; set; }
   
        /// <summary>
        /// Summary string used in the logs
        /// </summary>
        /// <returns> Summary string used in the logs</returns>
        public override string ToLogString()
        {
            // Nothing from the search parameters is written to the log for Form Entry searches.
            return ""; 
        }
    }

    /// <summary>
    /// List of Form Entries
    /// </summary>
    [CollectionDataContract(Name = "FormEntries", ItemName = "FormEntry", Namespace = "")]
    public class FormEntryDtos : List<FormEntryDto>
    {
    }

    /// <summary>
    /// A wrapped Dto of find Form Entries response for external interface response.
    /// </summary>
    [DataContract(Name = "FormEntrySearchResponse", Namespace = "")]
    public class FormEntrySearchDtoResponse : ExternalSearchDtoResponse
    {
        /// <summary>
        /// List of Form Entry objects returned to caller.
        /// </summary>
        [DataMember]
        public FormEntryDtos Entries { get; set; }
    }
}
