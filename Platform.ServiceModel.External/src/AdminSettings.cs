/*
 * Defines the request and response contracts for the /v1/admin route, which accepts POST and GET.
 * AdminSettings carries two Guid values with the Enabled and Verbose flags. IReturn ties it to
 * AdminSettingsResponse, which sends both flags back and adds Version and ResponseStatus.
 */
using System;
using System.Runtime.Serialization;

using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.ServiceHost;


namespace Platform.ServiceModel.External
{
    [DataContract(Namespace = "")]
    [Route("/v1/admin", "POST, GET")]
    public class AdminSettings : IReturn<AdminSettingsResponse>
    {
        [DataMember]
        public Guid ServerId { get; set; }

        [DataMember]
        public Guid SecretKey { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public bool Verbose { get; set; }
    }

    [DataContract(Namespace = "")]
    public class AdminSettingsResponse
    {
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public bool Verbose { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }
}
