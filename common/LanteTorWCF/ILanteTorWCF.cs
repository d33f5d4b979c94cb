/*
 * Contract the proxy calls. GetLinksDetail takes no data, and ProcessRequest carries every
 * operation as a code inside SLRequest. Action and ReplyAction must match the server's names, or
 * the call fails.
 */
using System.ServiceModel;
using SLDataContracts;

namespace IxtaVel.Common.LanteTorWCF
{
    /// <summary>The LanteTorWCF service (SOAP 1.1): the footer links, and the operations of ServiceOperations.</summary>
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "LanteTorWCF")]
    public interface ILanteTorWCF
    {
        [OperationContract(Action = "http://tempuri.org/LanteTorWCF/GetLinksDetail", ReplyAction = "http://tempuri.org/LanteTorWCF/GetLinksDetailResponse")]
        SLResponse GetLinksDetail();

        /// <summary>
        /// A single operation serves all module and operation codes.
        /// </summary>
        [OperationContract(Action = "http://tempuri.org/LanteTorWCF/ProcessRequest", ReplyAction = "http://tempuri.org/LanteTorWCF/ProcessRequestResponse")]
        SLResponse ProcessRequest(SLRequest request);
    }
}
