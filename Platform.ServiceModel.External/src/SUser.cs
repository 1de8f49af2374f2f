/*
 * Defines the contracts for exchanging user records with external providers. SUser carries
 * profile, account, device, folder and group data along with the integration key and provider id
 * required by IExternalProviderDto. SUserResponse wraps one user with a ResponseStatus, while
 * SUserSearch is a request that filters by status and is answered by SUserSearchResponse holding
 * an SUsers list. The collection contracts fix the element names used when those lists are
 * serialized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Text;

namespace Platform.ServiceModel.External
{
    [DataContract(Namespace = "")]
    public class SUser : IExternalProviderDto
    {
        [DataMember]
        public string IntegrationKey { get; set; }

        [DataMember]
        public int ProviderId { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string NewPassword { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string ExternalId { get; set; }

        [DataMember]
        public string TimeZone { get; set; }

        [DataMember]
        public string Country { get; set; }

        [DataMember]
        public string WebsiteRole { get; set; }

        /// <summary>
        /// A non-nullable DateTime, so an unset value holds DateTime.MinValue rather than being
        /// absent.
        /// </summary>
        [DataMember]
        public DateTime LastActivity { get; set; }

        [DataMember]
        public SUserDevices SUserDevices { get; set; }

        [DataMember]
        public Ids Folders { get; set; }

        [DataMember]
        public Ids Groups { get; set; }

        [DataMember]
        public bool DoNotEmail { get; set; }

        /// <summary>
        /// Reports only the Id, leaving names, email and both password fields out of the summary
        /// text.
        /// </summary>
        public string ToLogString()
        {
            return "Id: {0}".FormatWith(Id);
        }
    }

    /// <summary>
    /// Serializes as an SUserDevices element whose items are each named SUserDevice.
    /// </summary>
    [CollectionDataContract(Name = "SUserDevices", ItemName = "SUserDevice")]
    public class SUserDevices : List<SUserDevice> { }

    [DataContract]
    public class SUserDevice
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string OS { get; set; }

        [DataMember]
        public string OSVersion { get; set; }

        [DataMember]
        public string Hardware { get; set; }
    }

    [DataContract]
    public class SUserResponse
    {
        [DataMember]
        public SUser SUser { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    [CollectionDataContract(Name = "SUsers", ItemName = "SUser")]
    public class SUsers : List<SUser> { }

    [DataContract]
    public class SUserSearch : ExternalProviderSearchDto, IReturn<SUserSearchResponse>
    {
        [DataMember]
        public string Status { get; set; }

        /// <summary>
        /// Replaces the base class summary with only the Status filter.
        /// </summary>
        public override string ToLogString()
        {
            return "Status: {0}".FormatWith(Status);
        }
    }

    [DataContract]
    public class SUserSearchResponse : ExternalSearchDtoResponse
    {
        [DataMember]
        public SUsers SUsers { get; set; }
    }
}
