// Part of the service stand-ins (sbwebserver, ReportReceiver): a small SOAP 1.1 server,
// document/literal, wrapped, as the program's web-service clients speak it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

static class Soap
{
    private const string EnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

    /// <summary>
    /// Serves http://localhost:PORT/ for ever. Each call is answered with what handler returns
    /// for the operation and its parameters: the response's part names and values, in pairs.
    /// </summary>
    public static void Serve(int port, string ns, Func<string, Dictionary<string, string>, string[]> handler)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:" + port + "/");
        listener.Start();
        Console.WriteLine("Listening on http://localhost:" + port + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            StringBuilder reply = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(reply, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement("soap", "Envelope", EnvelopeNamespace);
                writer.WriteStartElement("soap", "Body", EnvelopeNamespace);
                try
                {
                    XmlDocument request = new XmlDocument();
                    request.Load(context.Request.InputStream);
                    XmlElement call = request.GetElementsByTagName("Body", EnvelopeNamespace)[0].ChildNodes.OfType<XmlElement>().First();
                    Console.WriteLine(DateTime.Now + " : " + call.LocalName);
                    string[] parts = handler(call.LocalName, call.ChildNodes.OfType<XmlElement>().ToDictionary(e => e.LocalName, e => e.InnerText));
                    writer.WriteStartElement(call.LocalName + "Response", ns);
                    for (int i = 0; i < parts.Length; i += 2)
                    {
                        writer.WriteElementString(parts[i], ns, parts[i + 1]);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                    writer.WriteStartElement("soap", "Fault", EnvelopeNamespace);
                    writer.WriteElementString("faultcode", "soap:Server");
                    writer.WriteElementString("faultstring", e.Message);
                }
            }
            byte[] body = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
