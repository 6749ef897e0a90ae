/*
 * Wraps the local analysis service's operations as synchronous methods. Each method sends a
 * document/literal, wrapped call through SoapHttpClientProtocol.Invoke and unpacks the returned
 * parts by position. progress also has a Begin/End pair for asynchronous calls. The constructor
 * fixes the URL, so every instance talks to port 10808 on this machine.
 */
using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace SoundBiteClient.SBServer
{
    /// <summary>
    /// SOAP client of the analysis service (sbwebserver), which startServer runs on port 10808.
    /// </summary>
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "soundbiteBinding", Namespace = "urn:soundbite")]
    public class soundbite : SoapHttpClientProtocol
    {
        public soundbite()
        {
            this.Url = "http://localhost:10808/";
        }

        /// <summary>Tracks analysed so far; total gets the tracks still to analyse.</summary>
        [SoapDocumentMethod("urn:soundbite#progress", RequestNamespace = "urn:soundbite", ResponseNamespace = "urn:soundbite", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int progress(out int total)
        {
            // Invoke returns the response parts with the return value first and the out parameters
            // after it. So results[0] is the count of analysed tracks and results[1] is the value
            // written to total.
            object[] results = this.Invoke("progress", new object[0]);
            total = ((int)(results[1]));
            return ((int)(results[0]));
        }

        public IAsyncResult Beginprogress(AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("progress", new object[0], callback, asyncState);
        }

        /// <summary>
        /// asyncResult must come from Beginprogress. This call blocks until the answer arrives,
        /// then unpacks it exactly as progress does.
        /// </summary>
        public int Endprogress(IAsyncResult asyncResult, out int total)
        {
            object[] results = this.EndInvoke(asyncResult);
            total = ((int)(results[1]));
            return ((int)(results[0]));
        }

        [SoapDocumentMethod("urn:soundbite#getsbuid", RequestNamespace = "urn:soundbite", ResponseNamespace = "urn:soundbite", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string getsbuid()
        {
            // Takes the only response part as the id string; a response without one makes
            // results[0] throw.
            object[] results = this.Invoke("getsbuid", new object[0]);
            return ((string)(results[0]));
        }

        [SoapDocumentMethod("urn:soundbite#getplaylistnames", RequestNamespace = "urn:soundbite", ResponseNamespace = "urn:soundbite", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void getplaylistnames(out string names, out int total)
        {
            // The response has no return part, so both values come back as out parameters:
            // results[0] fills names and results[1] fills total.
            object[] results = this.Invoke("getplaylistnames", new object[0]);
            names = ((string)(results[0]));
            total = ((int)(results[1]));
        }

        [SoapDocumentMethod("urn:soundbite#search", RequestNamespace = "urn:soundbite", ResponseNamespace = "urn:soundbite", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string search(string seedlocation, int ntracks, string sublibrary, bool excludeseedartist, bool excludeseedalbum)
        {
            // Invoke maps the array to the request's elements by position, so these values must
            // stay in the order of the method's parameters.
            object[] results = this.Invoke("search", new object[] {
                        seedlocation,
                        ntracks,
                        sublibrary,
                        excludeseedartist,
                        excludeseedalbum});
            // The whole result is one string; SBSearch.search splits it at line feeds into track
            // locations.
            return ((string)(results[0]));
        }

        [SoapDocumentMethod("urn:soundbite#shutdown", RequestNamespace = "urn:soundbite", ResponseNamespace = "urn:soundbite", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void shutdown()
        {
            // The returned parts are ignored, but a SOAP fault from the service still throws from
            // Invoke.
            this.Invoke("shutdown", new object[0]);
        }
    }
}
