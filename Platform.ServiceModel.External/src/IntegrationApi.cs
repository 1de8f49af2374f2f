namespace Platform.ServiceModel.External
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using ServiceStack.ServiceHost;
    using ServiceStack.ServiceInterface.ServiceModel;
    using ServiceStack.Text;

    #region Related q objects

    /// <summary>
    /// Folder returned by a folder search. Only Id and Name are written to logs; the integration
    /// key is left out.
    /// </summary>
    [DataContract]
    public class SFolder : IExternalProviderDto
    {
        [DataMember]
        public String IntegrationKey { get; set; }

        [DataMember]
        public Int32 ProviderId { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public String Name { get; set; }

        public string ToLogString()
        {
            return "Id: {0}, Name: {1}".FormatWith(
                                            Id,
                                            Name);
        }
    }

    /// <summary>
    /// The collection name and item name fix the serialized element names for folder lists.
    /// </summary>
    [CollectionDataContract(Name = "SFolders", ItemName = "SFolder")]
    public class SFolders : List<SFolder>
    {
    }

    #endregion
    #region Search q objects

    /// <summary>
        /// Retrieves a list of Folders.
        /// </summary>
        public class SFolderSearch 
        : ExternalProviderSearchDto, IReturn<SFolderSearchResponse> 
        {
            /// <summary>
            /// Folder name used as the search filter.
            /// </summary>
            [DataMember]
            public String Name { get; set; }

            public override String ToLogString()
            {
                return "Name: {0}".FormatWith(Name);
            }
        }

        /// <summary>
        /// Retrieves a Folder metadata.
        /// </summary>
        [DataContract]
        public class SFolderSearchResponse 
        : ExternalSearchDtoResponse
        {
            [DataMember]
            public SFolders SFolders { get; set; }
        }
    #endregion
    #region Lists


    /// <summary>
    /// An independent list of data
    /// </summary>
    [DataContract(Namespace = "")]
    public class SList 
        : IExternalProviderDto, IReturn<SListResponse>
    {
        /// <summary>
        /// Paging fields default to null so an unset value can be told apart from an explicit one;
        /// the stated defaults are applied elsewhere.
        /// </summary>
        private int _totalRows = 0;
        private bool? _retrieveRows = null;
        private int? _pageSize = null;
        private int? _pageNo = null;

        /// <summary>
        /// The explicit Order values fix the serialized member order so that existing clients keep
        /// parsing lists the same way.
        /// </summary>
        [DataMember(Order = 1)]
        public int ProviderId { get; set; }

        [DataMember(Order = 2)]
        public string IntegrationKey { get; set; }

        /// <summary>
        /// Name of the List. Populated during Create requests.
        /// </summary>
        [ApiMember(Name = "Name", Description = "Name of the List", ParameterType = "body", DataType = "string")]
        [DataMember(Order = 3)]
        public String Name { get; set; }

        /// <summary>
        /// Customer assigned external id.
        ///
        /// Legnth = 50
        /// </summary>
        [DataMember(Order = 4)]
        public String ExternalId { get; set; }

        /// <summary>
        /// List of headers for List table. Contains column names. Populated optionally during Create request. 
        /// Not populated by other requests. This should act as a template for automatically creating columns for the list if it does not already exist at the time of creation
        /// </summary>
        [DataMember(Order = 5)]
        public HeaderDtos Headers { get; set; }

        /// <summary>
        /// Rows of the List table.
        /// </summary>
        [DataMember(Order = 6)]
        public RowDtos Rows { get; set; }

        /// <summary>
        /// List of new rows to be updated for an existing case. Populated during update requests.
        /// </summary>
        [DataMember(Order = 7)]
        public RowDtos NewRows { get; set; }

        /// <summary>
        /// List of deleted rows. Populated during update requests.
        /// </summary>
        [DataMember(Order = 8)]
        public RowDtos DeletedRows { get; set; }

        /// <summary>
        /// Total number of rows in the List table.
        /// </summary>
        [DataMember(Order = 9)]
        public int TotalRows
        {
            get { return _totalRows; }
            set { _totalRows = value; }
        }

        /// <summary>
        /// Should rows be returned as part of this search. Default: True
        /// </summary>
        [DataMember(IsRequired = false)]
        public bool? ReturnRows
        {
            get { return _retrieveRows; }
            set { _retrieveRows = value; }
        }

        /// <summary>
        /// Page Size used to extract the rows from the list table. Default 10.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int? PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        /// <summary>
        /// Page number used to extract the rows from the list table.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int? PageNo
        {
            get { return _pageNo; }
            set { _pageNo = value; }
        }

        /// <summary>
        /// Only the external id and row counts are logged, not the row contents.
        /// </summary>
        public string ToLogString()
        {
            var log = "ExternalId: {0}".FormatWith(ExternalId);

            if (Rows != null)
            {
                log += ", Rows: " + Rows.Count;
            }

            if (NewRows != null)
            {
                log += ", NewRows: " + NewRows.Count;
            }

            if (DeletedRows != null)
            {
                log += ", DeletedRows: " + DeletedRows.Count;
            }

            return log;
        }
    }

    /// <summary>
    /// Carries the resulting list together with any error status.
    /// </summary>
    [DataContract(Namespace = "")]
    public class SListResponse
    {
        /// <summary>
        /// The list created
        /// </summary>
        [DataMember]
        public SList SList { get; set; }
        /// <summary>
        /// Response status.
        /// </summary>
        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    #endregion Lists
    #region Tasks

    /// <summary>
    /// A task
    /// </summary>
    [DataContract(Namespace = "")]
    public class STask 
        : IExternalProviderDto, IReturn<STaskResponse>
    {
        /// <summary>
        /// For internal use
        /// </summary>
        [DataMember]
        public String IntegrationKey { get; set; }

        /// <summary>
        /// For internal use
        /// </summary>
        [DataMember]
        public Int32 ProviderId { get; set; }

        /// <summary>
        /// Task id
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Length = 50
        /// </summary>
        [DataMember]
        public String ExternalId { get; set; }
        
        /// <summary>
        /// If specified, will assign to user with this external id
        /// Length = 50
        /// </summary>
        [DataMember]
        public String UserExternalId { get; set; }
        
        /// <summary>
        /// If specified, will assign to user with this email. Will override UserExternalId if both are provided.
        /// Length = 256
        /// </summary>
        [DataMember]
        public String UserEmail { get; set; }
        
        /// <summary>
        /// Task name
        /// Length= 50
        /// </summary>
        [DataMember]
        public String Name { get; set; }


        /// <summary>
        /// Length = 20
        /// </summary>
        [DataMember]
        public String Status { get; set; }

        /// <summary>
        /// Deadline for the task. It is a non-nullable DateTime, so leaving it unset sends
        /// DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime CompleteBy { get; set; }

        /// <summary>
        /// Address to complete the task
        /// Length = 500
        /// </summary>
        [DataMember]
        public String CompleteAtText { get; set; }

        /// <summary>
        /// Latitude
        /// </summary>
        [DataMember]
        public Double CompleteAtLat { get; set; }

        /// <summary>
        /// Longitude
        /// </summary>
        [DataMember]
        public Double CompleteAtLon { get; set; }

        /// <summary>
        /// Elapsed time in hours when task is to be completed by
        /// </summary>
        [DataMember]
        public Int32 PerformWithin { get; set; }

        /// <summary>
        /// Free-form extra text shown with the task.
        /// </summary>
        [DataMember]
        public String AdditionalInfo { get; set; }

        /// <summary>
        /// Provides user with flexibility to enforce or not enforce rejection
        /// </summary>
        [DataMember]
        public bool? UserCanReject { get; set; }

        /// <summary>
        /// Current activities of the task. When updating, the New and Deleted collections are used
        /// instead.
        /// </summary>
        [DataMember]
        public STaskActivities STaskActivities { get; set; }

        /// <summary>
        /// Used while updating task
        /// </summary>
        [DataMember]
        public STaskActivities NewSTaskActivities { get; set; }

        /// <summary>
        /// Used while updating task
        /// </summary>
        [DataMember]
        public STaskActivities DeletedSTaskActivities { get; set; }

        /// <summary>
        /// Status history of the task, read back from the service.
        /// </summary>
        [DataMember]
        public STaskHistories STaskHistories { get; set; }

        /// <summary>
        /// Read only property.
        ///
        /// Not utilised when editing a task.
        /// </summary>
        [DataMember]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Read only property
        ///
        /// Not utilised when editing a task.
        /// </summary>
        [DataMember]
        public DateTime CompleteTime { get; set; }

        /// <summary>
        ///  Not utilised when editing a task.
        /// </summary>
        [DataMember]
        public Double ActualCompleteLat { get; set; }

        /// <summary>
        ///  Not utilised when editing a task.
        /// </summary>
        [DataMember]
        public Double ActualCompleteLon { get; set; }

        /// <summary>
        /// Outcome output from task.
        /// </summary>
        [DataMember]
        public String UserNotes { get; set; }

        /// <summary>
        /// Only the id is logged, keeping user email and notes out of logs.
        /// </summary>
        public string ToLogString()
        {
            return "Id: {0}".FormatWith(Id);
        }
    }

    /// <summary>
    /// An empty namespace keeps the XML elements unqualified, matching the other task contracts.
    /// </summary>
    [CollectionDataContract(Name = "STasks", ItemName = "STask", Namespace = "")]
    public class STasks : List<STask>
    {
        
    }

    /// <summary>
    /// Wrapper used to send a task for update, carrying the credentials alongside the task.
    /// </summary>
    [DataContract(Name = "STaskUpdate", Namespace = "")]
    public class STaskUpdate
    {
        /// <summary>
        /// For internal use only
        /// </summary>
        [DataMember]
        public Int32 ProviderId { get; set; }

        /// <summary>
        /// For internal use only
        /// </summary>
        [DataMember]
        public String IntegrationKey { get; set; }

        /// <summary>
        /// The task to update, with its new and deleted activities filled in.
        /// </summary>
        [DataMember]
        public STask Task { get; set; }
        
    }

    [DataContract(Namespace = "")]
    public class STaskResponse
    {
        [DataMember]
        public STask STask { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    /// <summary>
    /// Element names here must match what clients expect for activity lists.
    /// </summary>
    [CollectionDataContract(Name = "STaskActivities", ItemName = "STaskActivity", Namespace = "")]
    public class STaskActivities : List<STaskActivity>
    {
        
    }

    /// <summary>
    /// A platform activity. This is an activity configured in the platform
    /// </summary>
    [DataContract(Namespace = "")]
    public class STaskActivity
    {
        /// <summary>
        /// Form Code
        /// Length (50)
        /// </summary>
        [DataMember]
        public String FormCode { get; set; }

        /// <summary>
        /// Pre-populated answers. Dictionary where the Key is the Name attribute of a FormDataValue and the Value could be a primitive or a collection of primitives.
        /// </summary>
        [DataMember]
        public Answers PresetAnswers { get; set; }

        /// <summary>
        /// Document Code
        /// Length = 50
        /// </summary>
        [DataMember]
        public string DocCode { get; set; }

        /// <summary>
        /// Instructions
        /// Length = 500
        /// </summary>
        [DataMember]
        public String Instruction { get; set; }

        /// <summary>
        /// The outcome id to pass back to Platform upon completion
        /// </summary>
        [DataMember]
        public Guid OutcomeId { get; set; }

        /// <summary>
        /// Time task was completed
        /// </summary>
        [DataMember]
        public DateTime CompleteTime { get; set; }

        /// <summary>
        /// Platform external ID
        /// Length = 50
        /// </summary>
        [DataMember]
        public String ExternalId { get; set; }


        /// <summary>
        /// Could be nativeform or report
        /// Length = 20
        /// </summary>
        [DataMember]
        public String ActivityType { get; set; }
    }

    /// <summary>
    /// Hold task history
    /// </summary>
    [DataContract(Namespace = "")]
    public class STaskHistory
    {
        /// <summary>
        /// Date at which the event took place.
        /// </summary>
        [DataMember]
        public DateTime EventDate { get; set; }

        /// <summary>
        /// Task status
        /// </summary>
        [DataMember]
        public TaskStatus Status { get; set; }

        /// <summary>
        /// Reason for status update
        /// Length = 500
        /// </summary>
        [DataMember]
        public String StatusReason { get; set; }
    }

    /// <summary>
    /// Ordered list of status events for a task.
    /// </summary>
    [CollectionDataContract(Name = "STaskHistories", ItemName = "STaskHistory", Namespace = "")]
    public class STaskHistories : List<STaskHistory>
    {
    }
    #endregion
}
