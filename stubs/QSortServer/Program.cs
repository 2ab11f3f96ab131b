// Stand-in for the survey server: starts SurveyServer from the command line.
using System;
using System.IO;
using System.Threading;

namespace QSortServer
{
    public static class Program
    {
        /// <summary>
        /// Arguments: port, data folder (topics/ and resources/), and optionally the results folder,
        /// which defaults to results/ in the data folder.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: QSortServer <port> <data folder> [results folder]");
                return 2;
            }

            string resultsFolder = args.Length > 2 ? args[2] : Path.Combine(args[1], "results");
            using (SurveyServer server = new SurveyServer(args[1], resultsFolder))
            {
                string address = server.Start(int.Parse(args[0]));
                Console.WriteLine("Survey server stand-in at {0} (API {0}api), results in {1}. Ctrl+C stops it.", address, resultsFolder);

                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
