using System.ServiceModel;
using SLDataContracts;

namespace IxtaVel.Common.LanteTorWCF
{
    /// <summary>
    /// The LanteTorWCF service at BASE/Services/LanteTorWCF.svc (SOAP 1.1, BasicHttpBinding).
    /// GetLinksDetail answers the footer links in ResponseSLDataSet.Tables["0"]; ProcessRequest
    /// runs the operation that the request's module and code name (ServiceOperations).
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", Name = "LanteTorWCF")]
    public interface ILanteTorWCF
    {
        [OperationContract(Action = "http://tempuri.org/LanteTorWCF/GetLinksDetail", ReplyAction = "http://tempuri.org/LanteTorWCF/GetLinksDetailResponse")]
        SLResponse GetLinksDetail();

        [OperationContract(Action = "http://tempuri.org/LanteTorWCF/ProcessRequest", ReplyAction = "http://tempuri.org/LanteTorWCF/ProcessRequestResponse")]
        SLResponse ProcessRequest(SLRequest request);
    }
}
