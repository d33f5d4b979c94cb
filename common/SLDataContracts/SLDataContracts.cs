using System.Collections.Generic;
using System.Runtime.Serialization;
using IxtaVel.Common;

// SLRequest and SLResponse live in namespace SLDataContracts; the data set types they carry
// (SLDataSet, SLDataTable, SLDataRow) live in IxtaVel.Common, because FooterLinks names SLDataSet
// and SLDataRow while importing IxtaVel.Common only. All five keep the XML namespace of
// SLDataContracts, so the messages on the wire are the same whichever CLR namespace holds them.
namespace SLDataContracts
{
    /// <summary>
    /// One request to the LanteTorWCF service: a module, an operation code (ServiceOperations)
    /// and the operation's data.
    /// </summary>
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

    /// <summary>
    /// The service's answer: a code (AuthCode for a login), a message, a status and the data.
    /// </summary>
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
    /// <summary>
    /// Tables by name ("0", "1", ...).
    /// </summary>
    [DataContract(Namespace = DataNamespace.Value)]
    public class SLDataSet
    {
        public SLDataSet()
        {
            Tables = new Dictionary<string, SLDataTable>();
        }

        [DataMember]
        public Dictionary<string, SLDataTable> Tables { get; set; }
    }

    /// <summary>
    /// Rows by their index in the table.
    /// </summary>
    [DataContract(Namespace = DataNamespace.Value)]
    public class SLDataTable
    {
        public SLDataTable()
        {
            Rows = new Dictionary<int, SLDataRow>();
        }

        [DataMember]
        public Dictionary<int, SLDataRow> Rows { get; set; }
    }

    /// <summary>
    /// Field values by field name; a missing field reads as null.
    /// </summary>
    [DataContract(Namespace = DataNamespace.Value)]
    public class SLDataRow
    {
        public SLDataRow()
        {
            Fields = new Dictionary<string, string>();
        }

        [DataMember]
        public Dictionary<string, string> Fields { get; set; }

        public object this[string field]
        {
            get
            {
                string value;
                return Fields.TryGetValue(field, out value) ? value : null;
            }
            set { Fields[field] = value == null ? null : value.ToString(); }
        }
    }
}

namespace IxtaVel.Common
{
    /// <summary>
    /// The XML namespace of every data contract of the service.
    /// </summary>
    internal static class DataNamespace
    {
        public const string Value = "http://schemas.datacontract.org/2004/07/SLDataContracts";
    }
}
