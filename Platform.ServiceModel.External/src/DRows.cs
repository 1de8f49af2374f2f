/*
 * Defines the GET /v1/data request and its response. DRows names a provider, an integration key,
 * an email, a LastUpdated time and an Ids string. DRowsResponse returns a DSources list together
 * with its own LastUpdated and ResponseStatus. Each DSource has an Id and three separate
 * collections, Rows, NewRows and DeletedRows, which use the Row and Rows contracts from Rows.cs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.ServiceHost;

namespace Platform.ServiceModel.External
{
    [DataContract(Namespace = "")]
    [Route("/v1/data", "GET")]
    public class DRows : IReturn<DRowsResponse>
    {
        [DataMember]
        public string Ids { get; set; }

        [DataMember]
        public int ProviderId { get; set; }

        [DataMember]
        public string IntegrationKey { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }
    }
    
    [DataContract(Namespace = "")]
    public class DRowsResponse
    {
        [DataMember]
        public DSources DataSources { get; set; }

        [DataMember]
        public DateTime LastUpdated { get; set; }

        [DataMember]
        public ResponseStatus ResponseStatus { get; set; }
    }

    [DataContract(Namespace = "")]
    public class DSource
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public Rows Rows { get; set; }

        [DataMember]
        public Rows NewRows { get; set; }

        [DataMember]
        public Rows DeletedRows { get; set; }
    }

    /// <summary>
    /// Serializes as a DSources element whose items are named DSource.
    /// </summary>
    [CollectionDataContract(Name = "DSources", ItemName = "DSource", Namespace = "")]
    public class DSources : List<DSource> { }
}
