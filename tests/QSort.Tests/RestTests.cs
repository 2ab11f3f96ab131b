/*
 * Runs RESTTopicDAO and RESTResultDAO against the shared server. The topic test covers the list
 * order and categories, reading a topic, describing its one media file against the sample file on
 * disk, and the error for an unknown id. The result test covers creating a result, the two kinds
 * of duplicate refusal, replacing a result, updating one, and the error when updating a result the
 * server never received.
 */
using System;
using System.IO;
using System.Linq;
using QsortPCL.Dao;
using QsortPCL.Data;
using QsortPCL.Data.Xml;
using Xunit;

namespace QSort.Tests
{
    /// <summary>
    /// The REST DAOs against the survey server stand-in.
    /// </summary>
    [Collection("server")]
    public class RestTests
    {
        private readonly ServerFixture server;

        public RestTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void TopicDAO_ListsReadsAndDescribesTopics()
        {
            RESTTopicDAO dao = new RESTTopicDAO("client", server.ApiUrl);

            var topics = dao.list();
            // The server gives the topics in this order, with their categories.
            Assert.Equal(new[] { "community-garden", "remote-work" }, topics.Select(t => t.Id));
            Assert.Equal(new[] { "Community", "Work" }, topics.Select(t => t.Category));

            Topic topic = dao.Read("community-garden");
            Assert.Equal(5, topic.Statements.Count);
            Assert.Equal("Children should have a play area in the garden.", topic.Statements[1].Text);
            // Image URIs are built under the DAO's resource path for the topic.
            Assert.StartsWith(dao.GetResourcePath(topic), topic.Statements[0].Image.Uri.ToString());

            // The media description must match the sample file: the same relative name, size and
            // URI, and a modification time within a second of it in UTC.
            MediaElement resource = dao.listResource(topic).Single();
            FileInfo file = new FileInfo(Path.Combine(TestData.DataFolder, "resources", "community-garden", "img", "lot-plan.png"));
            Assert.Equal("img/lot-plan.png", resource.File);
            Assert.Equal(topic.Statements[0].Image.Uri, resource.Uri);
            Assert.Equal(file.Length, resource.Size);
            Assert.True(Math.Abs((file.LastWriteTimeUtc - resource.LastModified.ToUniversalTime()).TotalSeconds) < 1);

            // An unknown topic id gives DAOFatalException.
            Assert.Throws<DAOFatalException>(() => dao.Read("no-such-topic"));
        }

        [Fact]
        public void ResultDAO_CreatesAndUpdates_AndMapsTheServersRefusals()
        {
            RESTResultDAO dao = new RESTResultDAO("client", server.ApiUrl);
            // A fresh user id, because the shared server refuses a second result from one user for
            // the same topic.
            string user = "rest-" + Guid.NewGuid().ToString("N");

            XMLResult result = TestData.NewResult(user, "community-garden");
            dao.Create(result);
            Assert.True(File.Exists(Path.Combine(server.ResultsFolder, result.Id + ".xml")));

            // The same id again is DAOItemExistsException, but a new id from the same user is
            // DAOResultAlreadyExistsException.
            Assert.Throws<DAOItemExistsException>(() => dao.Create(result));

            XMLResult second = TestData.NewResult(user, "community-garden");
            Assert.Throws<DAOResultAlreadyExistsException>(() => dao.Create(second));
            // Creating with the replace flag takes the earlier result's place, so its file is gone
            // from the server.
            dao.Create(second, true);
            Assert.False(File.Exists(Path.Combine(server.ResultsFolder, result.Id + ".xml")));

            second.SurveyResponses[0].Text = "revised";
            dao.Update(second);
            XMLResult stored = new XMLResult();
            using (FileStream stream = File.OpenRead(Path.Combine(server.ResultsFolder, second.Id + ".xml")))
            {
                stored.Parse(stream);
            }
            Assert.Equal("revised", stored.SurveyResponses[0].Text);

            // Updating a result the server never received gives DAOFatalException.
            Assert.Throws<DAOFatalException>(() => dao.Update(TestData.NewResult(user, "remote-work")));
        }
    }
}
