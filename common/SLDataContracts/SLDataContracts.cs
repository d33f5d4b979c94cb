using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SLDataContracts
{
    /// <summary>
    /// One request to the LanteTorWCF service: a module, an operation code (ServiceOperations)
    /// and the operation's data.
    /// </summary>
    [DataContract]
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
    [DataContract]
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

    /// <summary>
    /// Tables by name ("0", "1", ...).
    /// </summary>
    [DataContract]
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
    [DataContract]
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
    [DataContract]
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
