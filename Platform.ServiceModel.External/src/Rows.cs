/*
 * Row is a list of strings serialized as Val items, and Rows is a list of Row.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Platform.ServiceModel.External
{
    [CollectionDataContract(Name = "Rows", ItemName = "Row", Namespace = "")]
    public class Rows : List<Row> { }

    [CollectionDataContract(Name = "Row", ItemName = "Val", Namespace = "")]
    public class Row : List<string> { }
}
