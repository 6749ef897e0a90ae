// Stand-in for the update service, which can't be had here: "ReportReceiver.exe PORT LATEST"
// serves checkForUpdatesWithID on http://localhost:PORT/, prints each report and answers whether
// the reported version differs from LATEST.
using System;
using System.Xml;

static class Program
{
    static void Main(string[] args)
    {
        Soap.Serve(int.Parse(args[0]), "http://quaretec.cylanex.com/", (operation, report) =>
        {
            Console.WriteLine("Report: version=" + report["version"] + " sbuid=" + report["sbuid"] + " email=" + report["email"]);
            return new[] { "checkForUpdatesWithIDResult", XmlConvert.ToString(report["version"] != args[1]) };
        });
    }
}
