/*
 * Tests TopicManager and ResultManager, each built from a local file DAO and a REST DAO. The topic
 * tests cover reading the server's list, falling back to the local store when the server can't be
 * reached or OnlineMode is off, and storing topics with their media. The result tests cover saving
 * results locally and to the server, the two kinds of duplicate refusal, and sending results saved
 * offline later. Every test gets its own scratch folder, but all of them share one server through
 * the "server" collection, so user ids are made unique per test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QsortPCL.Dao;
using QsortPCL.Data;
using QsortPCL.Data.Xml;
using Xunit;

namespace QSort.Tests
{
    /// <summary>
    /// The program's managers joined to the file stores and the REST stores as
    /// MainWindow.InitialiseDAOs joins them.
    /// </summary>
    [Collection("server")]
    public class ManagerTests
    {
        /// <summary>
        /// The one server started for the "server" collection and shared by every class in it.
        /// </summary>
        private readonly ServerFixture server;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a new empty temp folder as
        /// its local store.
        /// </summary>
        private readonly string folder = TestData.NewFolder();

        public ManagerTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// The file store lives under the test's folder and the REST store talks to api, so an
        /// unreachable address gives a manager that can only use the local copies.
        /// </summary>
        private TopicManager NewTopicManager(string api)
        {
            return new TopicManager(new WindowsFileTopicDAO("client", folder), new RESTTopicDAO("client", api));
        }

        private ResultManager NewResultManager(string api)
        {
            return new ResultManager(new WindowsFileResultDAO("client", folder), new RESTResultDAO("client", api));
        }

        /// <summary>
        /// Ends with a separator so that file names can be joined to it by plain concatenation.
        /// </summary>
        private string TopicsFolder
        {
            get { return Path.Combine(folder, "topics") + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// Parses "&lt;id&gt;.xml" from the local results folder or the server's, so tests check
        /// what was really written rather than the object in memory.
        /// </summary>
        private XMLResult StoredResult(string resultsFolder, Guid id)
        {
            XMLResult result = new XMLResult();
            using (FileStream stream = File.OpenRead(Path.Combine(resultsFolder, id + ".xml")))
            {
                result.Parse(stream);
            }
            return result;
        }

        [Fact]
        public void GetTopics_GivesTheServersList_ElseTheLocalOne()
        {
            TopicManager manager = NewTopicManager(server.ApiUrl);
            Assert.Equal(new[] { "community-garden", "remote-work" }, manager.GetTopics().Select(t => t.Id));
            Assert.True(manager.IsOnline);

            // Only remote-work is put in the local store, so the offline list can be told apart
            // from the server's two topics.
            File.Copy(Path.Combine(TestData.DataFolder, "topics", "remote-work.xml"), TopicsFolder + "remote-work.xml");
            // A port that nothing listens on makes the REST call fail, so GetTopics returns the
            // local list and IsOnline turns false.
            TopicManager unreachable = NewTopicManager(TestData.UnreachableApi());
            Assert.Equal(new[] { "remote-work" }, unreachable.GetTopics().Select(t => t.Id));
            Assert.False(unreachable.IsOnline);

            // With OnlineMode off, the local list is used even though the server can be reached.
            manager.OnlineMode = false;
            Assert.Equal(new[] { "remote-work" }, manager.GetTopics().Select(t => t.Id));
        }

        [Fact]
        public void GetTopic_StoresTheTopicAndItsMedia_AndSetsUpItsLayout()
        {
            TopicManager manager = NewTopicManager(server.ApiUrl);

            // The synchronous call stores the topic file and its image, and the image URI is
            // rewritten to the local path under topics/img.
            Topic topic = manager.GetTopic("community-garden", false);
            Assert.True(File.Exists(TopicsFolder + "community-garden.xml"));
            Assert.Equal(TopicsFolder + "img" + Path.DirectorySeparatorChar + "lot-plan.png", topic.Statements[0].Image.Uri.LocalPath);
            Assert.True(File.Exists(topic.Statements[0].Image.Uri.LocalPath));
            Assert.Equal(new[] { "#FFFFC0C0", "#FFEEEEF6", "#FFC0FFC0" }, topic.Layout.Columns.Select(c => c.Colour));

            // remote-work gets a generated layout: five columns with ids -2 to 2, counts 1, 2, 3,
            // 2, 1, and lowercase six-digit colours.
            Topic generated = manager.GetTopic("remote-work", false);
            Assert.Equal(new[] { 1, 2, 3, 2, 1 }, generated.Layout.ToArray());
            Assert.Equal(new[] { -2, -1, 0, 1, 2 }, generated.Layout.Columns.Select(c => c.Id));
            Assert.All(generated.Layout.Columns, c => Assert.Matches("^#[0-9a-f]{6}$", c.Colour));

            // Read offline, the stored copy has the same checksum and still points at the local
            // image.
            manager.OnlineMode = false;
            Topic local = manager.GetTopic("community-garden", false);
            Assert.Equal(topic.Checksum, local.Checksum);
            Assert.Equal(topic.Statements[0].Image.Uri, local.Statements[0].Image.Uri);

            // Stored straight into the local store, this three-statement topic shows that GetTopic
            // refuses to build a layout for fewer than four statements.
            XMLTopic small = new XMLTopic();
            small.Id = "small";
            small.Title = "Small";
            small.Description = "Too few statements";
            for (int i = 1; i <= 3; i++)
            {
                small.AddStatement(new XMLStatement { Id = i, Text = "Statement " + i });
            }
            manager.LocalTopicDAO.Create(small);
            Exception e = Assert.ThrowsAny<Exception>(() => manager.GetTopic("small", false));
            Assert.Equal("Can not generate Q sort areas with less than 4 statements", e.Message);
        }

        [Fact]
        public void GetTopic_Asynchronous_ReportsProgressThenTheStoredTopic()
        {
            TopicManager manager = NewTopicManager(server.ApiUrl);
            ManualResetEvent done = new ManualResetEvent(false);
            string events = "";
            Topic completed = null;
            // The handlers append to one string, so the assertion checks the order of the events
            // as well as their content.
            manager.DownloadProgress += (topic, item, itemProgress, totalProgress) => events += "progress " + item + " " + totalProgress + ";";
            manager.DownloadComplete += topic => { completed = topic; done.Set(); };
            manager.DownloadError += (id, e) => { events += "error " + e.Message; done.Set(); };

            // In asynchronous mode GetTopic returns null at once, and the topic comes through
            // DownloadComplete.
            Assert.Null(manager.GetTopic("community-garden", true));

            // Both completion and error set the event, so a failed download shows up as a mismatch
            // in events and not as a timeout.
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            // There is one image, so total progress goes from 0 to 1.
            Assert.Equal("progress img/lot-plan.png 0;progress img/lot-plan.png 1;", events);
            Assert.StartsWith(TopicsFolder, completed.Statements[0].Image.Uri.LocalPath);
        }

        [Fact]
        public void RetrieveTopics_StoresEveryTopicOfTheServer()
        {
            TopicManager manager = NewTopicManager(server.ApiUrl);
            manager.CancelAllDownloads();
            manager.RetrieveTopics(false);

            // A separate file DAO on the same folder reads what was stored, and OrderBy makes the
            // check ignore the order list returns.
            Assert.Equal(new[] { "community-garden", "remote-work" }, new WindowsFileTopicDAO("client", folder).list().Select(t => t.Id).OrderBy(id => id));
        }

        [Fact]
        public void SaveResult_StoresLocallyAndSends_AndAsksBeforeReplacing()
        {
            ResultManager manager = NewResultManager(server.ApiUrl);
            string resultsFolder = Path.Combine(folder, "results");
            // The server refuses a second result from the same user for the same topic, so a fresh
            // user id keeps this test apart from the others on the shared server.
            string user = "save-" + Guid.NewGuid().ToString("N");

            XMLResult result = TestData.NewResult(user, "community-garden");
            // An online save stamps SubmissionTime and writes both the local file and the server's
            // file.
            manager.SaveResult(result, false);
            Assert.NotEqual(0, result.SubmissionTime.Ticks);
            Assert.True(File.Exists(Path.Combine(resultsFolder, result.Id + ".xml")));
            Assert.True(File.Exists(Path.Combine(server.ResultsFolder, result.Id + ".xml")));

            // Saving the same id again needs the replace flag, and with it both copies take the
            // revised answer.
            Assert.Throws<DAOItemExistsException>(() => manager.SaveResult(result, false));
            result.SurveyResponses[0].Text = "revised";
            manager.SaveResult(result, true);
            Assert.Equal("revised", StoredResult(resultsFolder, result.Id).SurveyResponses[0].Text);
            Assert.Equal("revised", StoredResult(server.ResultsFolder, result.Id).SurveyResponses[0].Text);

            // A new result with a new id from the same user and topic hits the server's one-result
            // rule, which is a different exception; with replace it is sent anyway.
            XMLResult second = TestData.NewResult(user, "community-garden");
            Assert.Throws<DAOResultAlreadyExistsException>(() => manager.SaveResult(second, false));
            manager.SaveResult(second, true);
            Assert.NotEqual(0, second.SubmissionTime.Ticks);
            Assert.True(File.Exists(Path.Combine(server.ResultsFolder, second.Id + ".xml")));

            // Offline, SubmissionTime stays at zero and only the local file is written.
            manager.OnlineMode = false;
            XMLResult offline = TestData.NewResult(user, "remote-work");
            manager.SaveResult(offline, false);
            Assert.Equal(0, offline.SubmissionTime.Ticks);
            Assert.True(File.Exists(Path.Combine(resultsFolder, offline.Id + ".xml")));
            Assert.False(File.Exists(Path.Combine(server.ResultsFolder, offline.Id + ".xml")));
        }

        [Fact]
        public void PurgeResults_SendsTheResultsSavedOffline()
        {
            ResultManager manager = NewResultManager(server.ApiUrl);
            manager.OnlineMode = false;
            XMLResult one = TestData.NewResult("purge-" + Guid.NewGuid().ToString("N"), "community-garden");
            XMLResult two = TestData.NewResult("purge-" + Guid.NewGuid().ToString("N"), "community-garden");
            manager.SaveResult(one, false);
            manager.SaveResult(two, false);

            // With the server unreachable, the HttpRequestException comes through, and the two
            // results stay pending, since the next purge still sends both.
            Assert.Throws<System.Net.Http.HttpRequestException>(() => NewResultManager(TestData.UnreachableApi()).PurgeResults());

            // PurgeResults returns the number it sent, so a second call right after finds nothing
            // left.
            Assert.Equal(2, manager.PurgeResults());
            Assert.Equal(two.User.Id, StoredResult(server.ResultsFolder, two.Id).User.Id);
            Assert.Equal(0, manager.PurgeResults());

            // A result the server replaced with a revised one is skipped, not sent over it.
            manager.OnlineMode = true;
            // This has the same user and topic as one, so saving it with replace takes one's place
            // on the server.
            XMLResult revised = TestData.NewResult(one.User.Id, "community-garden");
            manager.SaveResult(revised, true);
            Assert.Equal(0, manager.PurgeResults());
            Assert.True(File.Exists(Path.Combine(server.ResultsFolder, revised.Id + ".xml")));
        }

        [Fact]
        public void FileStores_CreateReadUpdateDeleteAndList()
        {
            WindowsFileTopicDAO topics = new WindowsFileTopicDAO("client", folder);
            // The media location only affects the image URIs, and the file store has no use for
            // them here.
            XMLTopic topic = TestData.ParseTopic(TestData.LoadTopic("remote-work"), "/elsewhere/");
            topics.Create(topic);
            // Both stores refuse a second Create of the same item and throw DAOReadException for
            // an item that is missing or deleted; results are looked up by their Guid as a string.
            Assert.Throws<DAOItemExistsException>(() => topics.Create(topic));
            Assert.Equal(topic.Checksum, topics.Read("remote-work").Checksum);
            topic.Title = "Working from anywhere";
            topics.Update(topic);
            Assert.Equal("Working from anywhere", topics.list().Single().Title);
            topics.Delete(topic);
            Assert.Empty(topics.list());
            Assert.Throws<DAOReadException>(() => topics.Read("remote-work"));

            WindowsFileResultDAO results = new WindowsFileResultDAO("client", folder);
            XMLResult result = TestData.NewResult("files", "remote-work");
            results.Create(result);
            Assert.Throws<DAOItemExistsException>(() => results.Create(result));
            Assert.Equal("files", results.Read(result.Id.ToString()).User.Id);
            result.TopicFileChecksum = "changed";
            results.Update(result);
            Assert.Equal("changed", results.list().Single().TopicFileChecksum);
            results.Delete(result);
            Assert.Empty(results.list());
            Assert.Throws<DAOReadException>(() => results.Read(result.Id.ToString()));
        }
    }
}
