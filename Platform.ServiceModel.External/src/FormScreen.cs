using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ServiceStack.ServiceHost;

namespace Platform.ServiceModel.External
{
    /// <summary>
    /// A external interface Form Screen object.
    /// 
    /// Representation of a Form Screen FormScreenDto.
    /// 
    /// Contains a list of FormScreenFieldDtos.
    /// </summary>
    [DataContract(Name = "FormScreen", Namespace = "")]
    public class FormScreenDto : ExternalCompanyDto
    {
        /// <summary>
        /// The platform populated identifier.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Form name
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// The human populated identifier of the Form
        /// </summary>
        [DataMember]
        public string ExternalId { get; set; }

        /// <summary>
        /// The version number of the Form
        /// </summary>
        [DataMember]
        public int Version { get; set; }

        /// <summary>
        /// Whether the Form is Inactive or Active
        /// </summary>
        [DataMember]
        public string Status { get; set; }

        /// <summary>
        /// Is this the most recent version of the Form.
        /// </summary>
        [DataMember]
        public bool IsLatestVersion { get; set; }

        /// <summary>
        /// List of the Form Screen's fields
        /// </summary>
        [DataMember]
        public FormScreenFieldDtos Fields { get; set; }

        /// <summary>
        /// Summary string used in the logs
        /// </summary>
        /// <returns> Summary string used in the logs</returns>
        public string ToLogString()
        {
            // Only the human-set ExternalId goes into the log line, so log entries name a form by
            // its external identifier rather than by its Guid or version.
            return "ExternalId: " + ExternalId;
        }
    }

    /// <summary>
    /// A wrapped Dto of FormScreen object for external interface response.
    /// </summary>
    [DataContract(Name = "FormScreenResponse", Namespace = "")]
    public class FormScreenDtoResponse : ExternalDtoResponse
    {
        /// <summary>
        /// FormScreen object returned to caller.
        /// </summary>
        [DataMember]
        public FormScreenDto FormScreen { get; set; }
    }

    /// <summary>
    /// A list of FormScreen's fields
    /// </summary>
    [CollectionDataContract(Name = "FormScreenFields", ItemName = "FormScreenField", Namespace = "")]
    public class FormScreenFieldDtos : List<FormScreenFieldDto>
    {
    }

    /// <summary>
    /// A representation of the fields of a FormScreen
    /// </summary>
    [DataContract(Name = "FormScreenField", Namespace = "")]
    public class FormScreenFieldDto
    {
        /// <summary>
        /// FormScreenField's name
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// FormScreenField's title.
        /// </summary>
        /// 
        /// 
        /// Fields inside of repeating groups have "parent.group.field" in their title
        [DataMember]
        public string Title { get; set; }

        /// <summary>
        /// Type of FormScreenField
        /// </summary>
        [DataMember]
        public FormElementType Type { get; set; }

        /// <summary>
        /// Flag to indicate whether the field has geo data
        /// </summary>
        [DataMember]
        public bool HasGeo { get; set; }

        /// <summary>
        /// Parent of the field if it is a group or in a group
        /// </summary>
        [DataMember]
        public string Parent { get; set; }
    }

    /// <summary>
    /// An external interface search object.
    /// 
    /// Search parameters for find Forms.
    /// </summary>
    [DataContract(Name = "FormScreenSearch", Namespace = "")]
    public class FormScreenSearchDto : ExternalCompanySearchDto, IReturn<FormScreenSearchDtoResponse>
    {
        /// <summary>
        /// External Form IDs are appended to the query string. This avoids problems with special
        /// characters in the String URL. Multiple IDs are separated by commas
        /// </summary>
        [DataMember]
        public string ExternalIds { get; set; }        

        /// <summary>
        /// Find Forms updated after this date
        /// </summary>
        [DataMember]
        public DateTime FromDate { get; set; }

        /// <summary>
        /// Find Forms updated before this date
        /// </summary>
        [DataMember]
        public DateTime ToDate { get; set; }

        /// <summary>
        /// Summary string used in the logs
        /// </summary>
        /// <returns> Summary string used in the logs</returns>
        public override string ToLogString()
        {
            // ExternalIds is logged as received, a comma-separated list that may be null or empty.
            return "ExternalIds: " + ExternalIds;
        }
    }

    /// <summary>
    /// List of FormScreen 
    /// </summary>
    [CollectionDataContract(Name = "FormScreens", ItemName = "FormScreen", Namespace = "")]
    public class FormScreenDtos : List<FormScreenDto>
    {
    }

    /// <summary>
    /// A wrapped Dto of find Forms response for external interface response.
    /// </summary>
    [DataContract(Name = "FormScreenSearchResponse", Namespace = "")]
    public class FormScreenSearchDtoResponse : ExternalSearchDtoResponse
    {
        /// <summary>
        /// List of Form objects returned to caller.
        /// </summary>
        [DataMember]
        public FormScreenDtos FormScreens { get; set; }
    }
}
