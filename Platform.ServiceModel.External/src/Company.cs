/*
 * Holds the shared base contracts for external requests and responses, and the company contracts
 * built on them. The single-item bases pair a scoping id, CompanyId or VendorId, with
 * IntegrationKey. ExternalSearchDto adds paging and makes each search request supply its own log
 * text, and its subclasses add CompanyId, VendorId or ProviderId. Responses derive from
 * ExternalDtoResponse to get ResponseStatus, and search responses also add TotalRows. CompanyDto
 * builds on the vendor base, and CompanySearchDto returns a CompanySearchDtoResponse that holds a
 * CompanyDtos list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using ServiceStack.Text;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Platform.ServiceModel.External
{
    [DataContract(Namespace = "")]
    public class ExternalCompanyDto : IExternalDto
    {
        [DataMember]
        public int CompanyId { get; set; }

        [DataMember]
        public string IntegrationKey { get; set; }

        /// <summary>
        /// Virtual, so subclasses can override it; for CompanyId 42 it returns "CompanyId: 42".
        /// </summary>
        public virtual string ToLogString()
        {
            return "CompanyId: " + CompanyId;
        }
    }

    [DataContract(Namespace = "")]
    public class ExternalVendorDto : IExternalDto
    {
        [DataMember]
        public int VendorId { get; set; }

        /// <summary>
        /// Virtual, unlike the company base, so CompanyDto can override it and mark its override as
        /// its own data member.
        /// </summary>
        [DataMember]
        public virtual string IntegrationKey { get; set; }

        public virtual string ToLogString()
        {
            return "VendorId: " + VendorId;
        }
    }

    /// <summary>
    /// Base for single-item responses, so each response that derives from it carries ResponseStatus
    /// under the same member name.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class ExternalDtoResponse
    {
        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    [DataContract(Namespace = "")]
    public abstract class ExternalSearchDto : IExternalDto
    {
        [DataMember]
        public string IntegrationKey { get; set; }

        /// <summary>
        /// PageNo and PageSize are plain ints, so they arrive as 0 when a request leaves them out.
        /// </summary>
        [DataMember]
        public int PageNo { get; set; }

        [DataMember]
        public int PageSize { get; set; }

        /// <summary>
        /// Abstract, so each concrete search request must supply its own log text.
        /// </summary>
        public abstract string ToLogString();
    }

    [DataContract(Namespace = "")]
    public abstract class ExternalCompanySearchDto : ExternalSearchDto
    {
        [DataMember]
        public int CompanyId { get; set; }
    }

    [DataContract(Namespace = "")]
    public abstract class ExternalVendorSearchDto : ExternalSearchDto
    {
        [DataMember]
        public int VendorId { get; set; }
    }

    /// <summary>
    /// Adds TotalRows to the inherited ResponseStatus for every search response.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class ExternalSearchDtoResponse : ExternalDtoResponse 
    {
        [DataMember]
        public int TotalRows { get; set; }
    }

    /// <summary>
    /// Base for provider-scoped searches: adds ProviderId to the inherited IntegrationKey, PageNo
    /// and PageSize.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class ExternalProviderSearchDto : ExternalSearchDto, IExternalProviderDto
    {
        [DataMember]
        public int ProviderId { get; set; }
    }

    /// <summary>
    /// Serialized under the contract name Company. It inherits VendorId from ExternalVendorDto, so
    /// a company payload carries both Id and VendorId.
    /// </summary>
    [DataContract(Name = "Company", Namespace = "")]
    public class CompanyDto : ExternalVendorDto
    {
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Country { get; set; }

        [DataMember]
        public string TimeZone { get; set; }

        [DataMember]
        public string DateFormat { get; set; }

        [DataMember]
        public string TimeFormat { get; set; }

        [DataMember]
        public string SendInviteEmailsTo { get; set; }

        [DataMember]
        public string DefaultSenderEmail { get; set; }

        [DataMember]
        public string DefaultSenderName { get; set; }

        [DataMember]
        public string GlobalFormRESTUrl { get; set; }

        [DataMember]
        public string GlobalDataSourceGETUrl { get; set; }

        /// <summary>
        /// The nullable members below let a payload leave a value out, and an absent value stays
        /// distinct from zero, false or a default enum value.
        /// </summary>
        [DataMember]
        public ProviderStatus? Status { get; set; }


        [DataMember]
        public DateTime? LastUpdated { get; set; }

        [DataMember]
        public string LastUpdatedBy { get; set; }

        [DataMember]
        public int? ActiveDevices { get; set; }

        [DataMember]
        public int? DeviceLimit { get; set; }

        [DataMember]
        public int? ActiveUsers { get; set; }

        [DataMember]
        public int? UserLimit { get; set; }

        [DataMember]
        public string Industry { get; set; }

        [DataMember]
        public bool? AddSupportUser { get; set; }

        /// <summary>
        /// Overrides the virtual base property and repeats [DataMember], so the property stays in
        /// the contract.
        /// </summary>
        [DataMember]
        public override string IntegrationKey { get; set; }

        /// <summary>
        /// Declared without override, so it hides the base method. A CompanyDto reference with Id 7
        /// gives "Id: 7", while an ExternalVendorDto reference to the same object still gives the
        /// VendorId text.
        /// </summary>
        public string ToLogString()
        {
            return "Id: {0}".FormatWith(Id);
        }
    }

    [DataContract(Name = "CompanyResponse", Namespace = "")]
    public class CompanyDtoResponse : ExternalDtoResponse
    {
        [DataMember]
        public CompanyDto Company { get; set; }

        [DataMember]
        public UserDto SupportUser { get; set; }
    }

    /// <summary>
    /// Serializes as a Companies element whose items are named Company.
    /// </summary>
    [CollectionDataContract(Name = "Companies", ItemName = "Company", Namespace = "")]
    public class CompanyDtos : List<CompanyDto> { }

    /// <summary>
    /// Search request that combines Name and Status with the inherited VendorId, IntegrationKey,
    /// PageNo and PageSize. IReturn ties it to CompanySearchDtoResponse.
    /// </summary>
    [DataContract(Name = "CompanySearch", Namespace = "")]
    public class CompanySearchDto : ExternalVendorSearchDto, ServiceStack.ServiceHost.IReturn<CompanySearchDtoResponse>
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ProviderStatus? Status { get; set; }

        /// <summary>
        /// Logs only the Name filter: Name "Main" gives "Name: Main".
        /// </summary>
        public override string ToLogString()
        {
            return "Name: {0}".FormatWith(Name);
        }
    }

    [DataContract(Name = "CompanySearchResponse", Namespace = "")]
    public class CompanySearchDtoResponse : ExternalSearchDtoResponse  
    {
        [DataMember]
        public CompanyDtos Companies { get; set; }
    }
}
