/*
 * Describes a data source as a table. DataSourceDto carries a Guid Id, Name and ExternalId, a
 * HeaderDtos list for the columns, RowDtos collections for rows, new rows and deleted rows, and
 * paging and row-count values. It inherits CompanyId and IntegrationKey from ExternalCompanyDto.
 * DataSourceSearchDto filters by Name and ExternalId within a company, with paging, and returns a
 * DataSourceSearchDtoResponse that holds a DataSourceDtos list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using ServiceStack.ServiceHost;
using ServiceStack.Text;
using Platform.Integration.DTO;

namespace Platform.ServiceModel.External
{
    /// <summary>
    /// Serialized as DataSource; the members declared here sit next to the inherited CompanyId and
    /// IntegrationKey.
    /// </summary>
    [DataContract(Name = "DataSource", Namespace = "")]
    public class DataSourceDto : ExternalCompanyDto
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ExternalId { get; set; }

        [DataMember]
        public HeaderDtos Headers { get; set; }

        [DataMember]
        public RowDtos Rows { get; set; }

        [DataMember]
        public RowDtos NewRows { get; set; }

        [DataMember]
        public RowDtos DeletedRows { get; set; }

        [DataMember]
        public int TotalRows { get; set; }

        /// <summary>
        /// ReturnRows, PageSize and PageNo are nullable, so each can be left out of a payload
        /// without being read as false or 0.
        /// </summary>
        [DataMember]
        public bool? ReturnRows { get; set; }

        [DataMember]
        public int? PageSize { get; set; }

        [DataMember]
        public int? PageNo { get; set; }

        /// <summary>
        /// Declared without override, so it hides ExternalCompanyDto.ToLogString. Through an
        /// ExternalCompanyDto reference, the base text "CompanyId: n" is returned instead.
        /// </summary>
        public string ToLogString()
        {
            return "";
        }
    }

    /// <summary>
    /// RowDtos and RowDto use the same contract names as Rows and Row in Rows.cs (Rows, Row and
    /// Val), so both pairs serialize to the same element shape.
    /// </summary>
    [CollectionDataContract(Name = "Rows", ItemName = "Row", Namespace = "")]
    public class RowDtos : List<RowDto> { }

    [CollectionDataContract(Name = "Row", ItemName = "Val", Namespace = "")]
    public class RowDto : List<string> { }

    [CollectionDataContract(Name = "Headers", ItemName = "Header", Namespace = "")]
    public class HeaderDtos : List<HeaderDto> { }

    /// <summary>
    /// Describes one column; its nullable enum members can be left out of a payload.
    /// </summary>
    [DataContract(Name = "Header", Namespace = "")]
    public class HeaderDto
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public RowDisplayPosition? DisplayAt { get; set; }

        [DataMember]
        public InteractionType? Interaction { get; set; }

        [DataMember]
        public string InteractColumn { get; set; }
    }

    /// <summary>
    /// This is the DataSource response object
    /// </summary>
    /// <remarks>
    /// REST Uri:
    /// GET /{companyId}/datasources/{id}
    /// </remarks>
    [DataContract(Name = "DataSourceResponse", Namespace = "")]
    public class DataSourceDtoResponse : ExternalDtoResponse
    {
        [DataMember]
        public DataSourceDto DataSource { get; set; }
    }

    [CollectionDataContract(Name = "DataSources", ItemName = "DataSource", Namespace = "")]
    public class DataSourceDtos : List<DataSourceDto> { }

    /// <summary>
    /// This is the DataSource search criteria
    /// </summary>
    /// <remarks>
    /// REST Uri:
    /// GET /{companyId}/datasources?Name={Data Source Name}
    /// </remarks>
    [DataContract(Name = "DataSourceSearch", Namespace = "")]
    public class DataSourceSearchDto : ExternalCompanySearchDto, ServiceStack.ServiceHost.IReturn<DataSourceSearchDtoResponse>
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ExternalId { get; set; }

        /// <summary>
        /// Logs only the Name filter, for example "Name: Stock"; ExternalId and the paging values
        /// are not included.
        /// </summary>
        public override string ToLogString()
        {
            return "Name: {0}".FormatWith(Name);
        }
    }

    /// <summary>
    /// This is the DataSourceSearch Response object
    /// </summary>
    /// <remarks>
    /// REST Uri:
    /// GET /{companyId}/datasources?Name={Data Source Name}
    /// </remarks>
    [DataContract(Name = "DataSourceSearchResponse", Namespace = "")]
    public class DataSourceSearchDtoResponse : ExternalSearchDtoResponse
    {
        [DataMember]
        public DataSourceDtos DataSources { get; set; }
    }
}
