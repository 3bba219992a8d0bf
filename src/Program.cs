/*
 * Entry point that starts the QVX connector server when launched with at least two arguments,
 * handing the first two to its Run method. With fewer arguments, or if anything throws, it only
 * logs an error and exits.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using QlikView.Qvx.QvxLibrary;

namespace CyveLia.AnalyticsAPI.Qlik
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                if (args != null && args.Length >= 2)
                {
                    var server = new QvCyveLiaServer();
                    // Any arguments beyond the first two are ignored.
                    server.Run(args[0], args[1]);
                }
                else
                {
                    QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, "Running standalone");
                }
                
            }
            catch (Exception ex)
            {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, ex.Message);
            }
        }
    }
}
