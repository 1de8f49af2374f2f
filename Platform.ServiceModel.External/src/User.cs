using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ServiceStack.ServiceHost;
using ServiceStack.Text;

namespace Platform.ServiceModel.External
{
    /// <summary>
    /// A external interface User object.
    /// 
    /// Representation of a User UserDto with a Dto of other entities as well.
    /// 
    /// The other Dtos are:
    /// 
    ///     UserDeviceDtos
    ///     Ids
    /// </summary>
    [DataContract(Name = "User", Namespace = "")]
    public class UserDto : ExternalCompanyDto
    {
        /// <summary>
        /// The platform populated identifier of the User.
        /// </summary>
        [DataMember]
        public new Guid Id { get; set; }

        /// <summary>
        /// User's first name
        /// </summary>
        [DataMember]
        public string FirstName { get; set; }

        /// <summary>
        /// User's last name
        /// </summary>
        [DataMember]
        public string LastName { get; set; }

        /// <summary>
        /// User's email address
        /// </summary>
        [DataMember]
        public string Email { get; set; }

        /// <summary>
        /// User's account password
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// The User's activity status
        /// </summary>
        [DataMember]
        public string Status { get; set; }

        /// <summary>
        /// A unique external identifier that allows a customer to call us with results using their own ID
        /// </summary>
        [DataMember]
        public string ExternalId { get; set; }

        /// <summary>
        /// User's time zone
        /// </summary>
        [DataMember]
        public string TimeZone { get; set; }

        /// <summary>
        /// User's country
        /// </summary>
        [DataMember]
        public string Country { get; set; }

        /// <summary>
        /// User's role in the website
        /// </summary>
        [DataMember]
        public string WebsiteRole { get; set; }
        /// <summary>
        /// User's Activity last activity
        /// </summary>
        [DataMember]
        public DateTime LastActivity { get; set; }
        /// <summary>
        /// A list of the User's devices
        /// </summary>
        [DataMember]
        public UserDeviceDtos UserDevices { get; set; }

        /// <summary>
        /// A list of the User Folders
        /// </summary>
        [DataMember]
        public Ids Folders { get; set; }

        /// <summary>
        /// A list of the User's groups
        /// </summary>
        [DataMember]
        public Ids Groups { get; set; }

        /// <summary>
        /// Flag to indicate a User doesn't want to receive emails from the platform
        /// </summary>
        [DataMember]
        public bool? DoNotEmail { get; set; }

        /// <summary>
        /// Flag to indicate user will need to reset password on next login
        /// </summary>
        [DataMember]
        public bool? ResetPassword { get; set; }

        /// <summary>
        /// This is not an override and it hides nothing in the base, so a caller holding the object
        /// as ExternalCompanyDto will not reach this method.
        /// </summary>
        public string ToLogString()
        {
            // Id here is the Guid declared with new in this class, not the base member it hides,
            // so the log shows the User's platform identifier.
            return "Id: {0}".FormatWith(Id);
        }
    }

    /// <summary>
    /// A list of UserDeviceDto objects
    /// </summary>
    [CollectionDataContract(Name = "UserDevices", ItemName = "UserDevice", Namespace = "")]
    public class UserDeviceDtos : List<UserDeviceDto>
    {
    }

    /// <summary>
    /// A representation os a User Device
    /// </summary>
    [DataContract(Name = "UserDevice", Namespace = "")]
    public class UserDeviceDto
    {
        /// <summary>
        /// The platform identifier of the device
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }
        
        /// <summary>
        /// The Operating System of the device
        /// </summary>
        [DataMember]
        public string OS { get; set; }
        
        /// <summary>
        /// The Operating System version of the device
        /// </summary>
        [DataMember]
        public string OSVersion { get; set; }
        
        /// <summary>
        /// The hardware of the of device. You can find the device serial number
        /// in this string if the platform is able to get a unique device id programatically.
        /// </summary>
        [DataMember]
        public string Hardware { get; set; }
    }

    /// <summary>
    /// A wrapped Dto of User object for external interface response.
    /// </summary>
    [DataContract(Name = "UserResponse", Namespace = "")]
    public class UserDtoResponse : ExternalDtoResponse
    {
        /// <summary>
        /// User Dto object returned to caller.
        /// </summary>
        [DataMember]
        public UserDto User { get; set; }
    }

    /// <summary>
    /// A list of UserDto objects.
    /// </summary>
    [CollectionDataContract(Name = "Users", ItemName = "User", Namespace = "")]
    public class UserDtos : List<UserDto>
    {
    }

    /// <summary>
    /// An external interface search object.
    /// 
    /// Search parameters for find Users.
    /// </summary>
    [Route("/v2/user/search", "GET",
        Summary = "Finds all Users matching the given parameters")]
    [DataContract(Name = "UserSearch", Namespace = "")]
    public class UserDtoSearch : ExternalCompanySearchDto, IReturn<UserDtoSearchResponse>
    {
        /// <summary>
        /// Search for users with names that start with this string
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Find Users by their email addresses. Enter a comma separated list of User
        /// email addresses to find all the users associated with those email addresses
        /// </summary>
        [DataMember]
        public string Email { get; set; }

        /// <summary>
        /// Find Users with an external ID. 
        /// 
        /// The external ID is a unique string that allows you to identify export your
        /// solution. This can be used to tell us you will always call us with our same external ID
        /// </summary>
        [DataMember]
        public string ExternalId { get; set; }
        /// <summary>
        /// Find Users by their status
        /// </summary>
        [DataMember]
        public string Status { get; set; }

        /// <summary>
        /// Overrides the base search log summary, so every search log line for Users comes from
        /// here.
        /// </summary>
        public override string ToLogString()
        {
            // Only Status is logged, so Name, Email and ExternalId filters never reach the log.
            return "Status: {0}".FormatWith(Status);
        }
    }

    /// <summary>
    /// A wrapped Dto of find Users response for external interface response.
    /// </summary>
    [DataContract(Name = "UserSearchResponse", Namespace = "")]
    public class UserDtoSearchResponse : ExternalSearchDtoResponse
    {
        /// <summary>
        /// List of User objects returned to caller.
        /// </summary>
        [DataMember]
        public UserDtos Users { get; set; }
    }


    /// <summary>
    /// A external interface User Group object.
    /// 
    /// Representation of a User Group.
    /// 
    /// Contains a list of User identifiers.
    /// </summary>
    [DataContract(Name = "UserGroup", Namespace = "")]
    public class UserGroupDto : ExternalCompanyDto
    {
        /// <summary>
        /// The platform populated identifier of the User Group.
        /// </summary>
        [DataMember]
        public new Guid Id { get; set; }

        /// <summary>
        /// Name of the User group
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// A unique external identifier that allows a customer to call us with results using their own ID
        /// </summary>
        [DataMember]
        public string ExternalId { get; set; }

        /// <summary>
        /// A list of the platform identifiers of the Users associated with the Group
        /// </summary>
        [DataMember]
        public Ids UserIds { get; set; }

        /// <summary>
        /// Like UserDto, this is a separate method and not an override of a base member.
        /// </summary>
        public string ToLogString()
        {
            // Id here is the Guid declared with new on UserGroupDto. A null Name or ExternalId
            // still formats, as an empty slot.
            return "Id: {0}, Name: {1}, ExternalId: {2}".FormatWith(Id, Name, ExternalId);
        }
    }

    /// <summary>
    /// A wrapped Dto of User Group object for external interface response.
    /// </summary>
    [DataContract(Name = "UserGroupResponse", Namespace = "")]
    public class UserGroupDtoResponse : ExternalDtoResponse
    {
        /// <summary>
        /// User Group Dto object returned to caller.
        /// </summary>
        [DataMember]
        public UserGroupDto UserGroup { get; set; }
    }

    /// <summary>
    /// List of UserGroupDtos
    /// </summary>
    [CollectionDataContract(Name = "UserGroups", ItemName = "UserGroup")]
    public class UserGroupDtos : List<UserGroupDto>
    {
    }

    /// <summary>
    /// An external interface search object.
    /// 
    /// Search parameters for find User Groups.
    /// </summary>
    [DataContract(Name = "UserGroupSearch", Namespace = "")]
    public class UserGroupSearchDto : ExternalCompanySearchDto, IReturn<UserGroupSearchDtoResponse>
    {
        /// <summary>
        /// Find User Groups by their name
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Find User Groups with an external ID. 
        /// 
        /// The external ID is a unique string that allows you to identify export your
        /// solution. This can be used to tell us you will always call us with our same external ID
        /// </summary>
        [DataMember]
        public string ExternalId { get; set; }

        /// <summary>
        /// Overrides the base search log summary for User Group searches.
        /// </summary>
        public override string ToLogString()
        {
            // Only the Name filter is logged; ExternalId is not included.
            return "Search: {0}".FormatWith(Name);
        }
    }

    /// <summary>
    /// A wrapped Dto of find User Groups response for external interface response.
    /// </summary>
    [DataContract(Name = "UserGroupSearchResponse", Namespace = "")]
    public class UserGroupSearchDtoResponse : ExternalSearchDtoResponse
    {
        /// <summary>
        /// List of User Group objects returned to caller.
        /// </summary>
        [DataMember]
        public UserGroupDtos UserGroups { get; set; }
    }
}
