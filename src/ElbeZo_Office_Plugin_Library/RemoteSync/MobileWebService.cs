using System.Data;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace ElbeZo_Office_Plugin_Library.RemoteSync
{
    /// <summary>The SOAP proxy of the server's MobileService.asmx.</summary>
    [WebServiceBinding(Name = "MobileServiceSoap", Namespace = Ns)]
    public class MobileWebService : SoapHttpClientProtocol
    {
        private const string Ns = "http://tempuri.org/";

        /// <summary>Applies the rows marked _Record_Action A, U or D; returns the server's answer.</summary>
        [SoapDocumentMethod(Ns + "SendMobileData", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SendMobileData(DataSet ds)
        {
            return (string)Invoke("SendMobileData", new object[] { ds })[0];
        }

        /// <summary>Adds the record; the answer's Tables[0].Rows[0]["NewKey"] is its key.</summary>
        [SoapDocumentMethod(Ns + "SaveMobileRecord", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public DataSet SaveMobileRecord(DataSet ds)
        {
            return (DataSet)Invoke("SaveMobileRecord", new object[] { ds })[0];
        }

        /// <summary>Every table the user needs; refused credentials give a SoapException.</summary>
        [SoapDocumentMethod(Ns + "DownloadMobileData", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public DataSet DownloadMobileData(string userName, string password)
        {
            return (DataSet)Invoke("DownloadMobileData", new object[] { userName, password })[0];
        }

        /// <summary>The user's type (IsMasterUser, IsAdmin, IsValuer), "" when refused.</summary>
        [SoapDocumentMethod(Ns + "ValidateUser", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ValidateUser(string userName, string password)
        {
            return (string)Invoke("ValidateUser", new object[] { userName, password })[0];
        }
    }
}
