/*
 * Gives the tests their shared fixtures. TestData finds the sample data beside the binaries,
 * parses topics from XDocuments, makes scratch folders and an address with no listener, and builds
 * a filled-in result. ServerFixture starts one server on a free loopback port, serving the sample
 * data and writing results to a scratch folder. ServerCollection shares that server across every
 * class marked with the "server" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using QsortPCL.Data;
using QsortPCL.Data.Xml;
using QSortServer;
using Xunit;

namespace QSort.Tests
{
    /// <summary>
    /// The sample topics of the survey server stand-in, copied beside the tests, and scratch
    /// folders.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// In XName's "{namespace}" form, so TOPIC_NS + "title" turns into a name in the topic
        /// namespace.
        /// </summary>
        public const string TOPIC_NS = "{http://xml.example/schema/qsort-topic-v1}";

        public static string DataFolder
        {
            get { return Path.Combine(AppContext.BaseDirectory, "data"); }
        }

        public static XDocument LoadTopic(string id)
        {
            return XDocument.Load(Path.Combine(DataFolder, "topics", id + ".xml"));
        }

        /// <summary>
        /// The media location is set before Parse because the image URIs are built from it when the
        /// topic is parsed.
        /// </summary>
        public static XMLTopic ParseTopic(XDocument xml, string mediaLocation)
        {
            MemoryStream stream = new MemoryStream();
            xml.Save(stream);
            // Save leaves the stream at its end, so it has to be rewound before Parse can read it.
            stream.Position = 0;
            XMLTopic topic = new XMLTopic();
            topic.SetMediaLocation(mediaLocation);
            topic.Parse(stream);
            return topic;
        }

        public static string NewFolder()
        {
            // A Guid in the name gives each caller its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "qsort-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The address of a loopback port that nothing listens on.
        /// </summary>
        public static string UnreachableApi()
        {
            // Port 0 lets the system choose a free port, and stopping the listener leaves it with
            // nothing listening, so connections are refused.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/api";
        }

        /// <summary>
        /// Fills in everything except SubmissionTime, which stays at its default.
        /// </summary>
        public static XMLResult NewResult(string userId, string topicId)
        {
            XMLResult result = new XMLResult();
            result.Id = Guid.NewGuid();
            result.User.Id = userId;
            result.TopicId = topicId;
            result.TopicFileChecksum = "0123456789abcdef0123456789abcdef";
            result.StartTime = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
            result.EndTime = new DateTime(2026, 12, 1, 9, 20, 0, DateTimeKind.Utc);
            // The numbers 1 to 5 in groups of 1, 3 and 1, the shape of community-garden's layout.
            result.Results = new List<List<int>> { new List<int> { 2 }, new List<int> { 1, 4, 5 }, new List<int> { 3 } };
            result.SurveyResponses = new List<SurveyResponse> { new SurveyResponse(1, "3000"), new SurveyResponse(4, "Weekly") };
            return result;
        }
    }

    /// <summary>
    /// The survey server stand-in on a free loopback port, serving the sample topics and keeping
    /// results in a scratch folder.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public ServerFixture()
        {
            ResultsFolder = TestData.NewFolder();
            Server = new SurveyServer(TestData.DataFolder, ResultsFolder);
            // Start(0) lets the server choose a free port and returns its base address, and "api"
            // is added to that.
            ApiUrl = Server.Start(0) + "api";
        }

        public SurveyServer Server { get; private set; }
        public string ApiUrl { get; private set; }
        public string ResultsFolder { get; private set; }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// Every class marked with Collection("server") shares one ServerFixture, and xUnit does not
    /// run those classes in parallel.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
