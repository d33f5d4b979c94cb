using System.Collections.Generic;
using System.Runtime.Serialization;
using IxtaVel.Common;

// SLDataSet/SLDataTable/SLDataRow are in IxtaVel.Common because FooterLinks names them importing only that namespace;
// all five contracts keep the XML namespace of SLDataContracts, so the wire is the same.
namespace SLDataContracts
{
    /// <summary>One request: a module, an operation code (ServiceOperations) and the operation's data.</summary>
    [DataContract(Namespace = DataNamespace.Value)]
    public class SLRequest
    {
        [DataMember]
        public string ModuleId { get; set; }
        [DataMember]
        public string OperationCode { get; set; }
        [DataMember]
        public SLDataSet RequestSLDataSet { get; set; }
    }

    /// <summary>The answer: a code (AuthCode for a login), a message, a status and the data.</summary>
    [DataContract(Namespace = DataNamespace.Value)]
    public class SLResponse
    {
        [DataMember]
        public string ResponseCode { get; set; }
        [DataMember]
        public string ResponseMsg { get; set; }
        [DataMember]
        public bool ResponseStatus { get; set; }
        [DataMember]
        public SLDataSet ResponseSLDataSet { get; set; }
    }
}

namespace IxtaVel.Common
{
    /// <summary>Tables by name ("0", "1", ...).</summary>
    [DataContract(Namespace = DataNamespace.Value)]
    public class SLDataSet
    {
        [DataMember]
        public Dictionary<string, SLDataTable> Tables { get; set; } = new Dictionary<string, SLDataTable>();
    }

    /// <summary>Rows by their index in the table.</summary>
    [DataContract(Namespace = DataNamespace.Value)]
    public class SLDataTable
    {
        [DataMember]
        public Dictionary<int, SLDataRow> Rows { get; set; } = new Dictionary<int, SLDataRow>();
    }

    /// <summary>Field values by field name; a missing field reads as null.</summary>
    [DataContract(Namespace = DataNamespace.Value)]
    public class SLDataRow
    {
        [DataMember]
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();

        public object this[string field]
        {
            get
            {
                string value;
                return Fields.TryGetValue(field, out value) ? value : null;
            }
            set { Fields[field] = value?.ToString(); }
        }
    }

    internal static class DataNamespace
    {
        public const string Value = "http://schemas.datacontract.org/2004/07/SLDataContracts";
    }
}
