using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Platform.ServiceModel.External
{
    /// <summary>
    /// A list of Guids that are collection data contracted
    /// </summary>
    [CollectionDataContract(Name = "Ids", ItemName = "Id", Namespace = "")]
    public class Ids : List<Guid>
    {
    }
}
