using System;
using System.ComponentModel;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace SoundBiteClient.com.cylanex.quaretec
{
    /// <summary>
    /// SOAP client of the update service. Its Url is the appSettings entry named after this class
    /// in app.config, read from the config file itself: once a web-service client exists, Mono
    /// routes ConfigurationManager.AppSettings through System.Web, which misses it where there is no
    /// entry assembly (as under a test runner).
    /// </summary>
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "ReportReceiverBinding", Namespace = "http://quaretec.cylanex.com/")]
    public class ReportReceiverService : SoapHttpClientProtocol
    {
        public ReportReceiverService()
        {
            this.Url = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
                .AppSettings.Settings["SoundBiteClient.com.cylanex.quaretec.ReportReceiverService"].Value;
        }

        /// <summary>True when a newer version than the given one can be downloaded.</summary>
        [SoapDocumentMethod("", RequestNamespace = "http://quaretec.cylanex.com/", ResponseNamespace = "http://quaretec.cylanex.com/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool checkForUpdatesWithID(string version, string sbuid, string email)
        {
            object[] results = this.Invoke("checkForUpdatesWithID", new object[] {
                        version,
                        sbuid,
                        email});
            return ((bool)(results[0]));
        }

        public IAsyncResult BegincheckForUpdatesWithID(string version, string sbuid, string email, AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("checkForUpdatesWithID", new object[] {
                        version,
                        sbuid,
                        email}, callback, asyncState);
        }

        public bool EndcheckForUpdatesWithID(IAsyncResult asyncResult)
        {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
    }
}
