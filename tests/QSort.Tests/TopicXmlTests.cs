/*
 * Checks XMLTopic against the community-garden sample. One test checks that Parse reads the whole
 * topic file, and one that a topic written by Write parses back the same. One checks that the
 * checksum follows the wording but not the order of the statements. ParseTopics is tested on a
 * short topics list, and both Parse and ParseTopics are made to throw on an unknown namespace.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using QsortPCL.Data;
using QsortPCL.Data.Xml;
using Xunit;

namespace QSort.Tests
{
    /// <summary>
    /// Topic files read and written by XMLTopic.
    /// </summary>
    public class TopicXmlTests
    {
        /// <summary>
        /// Image URIs are made by joining this base to each image's relative file name.
        /// </summary>
        private const string MEDIA = "http://server.test/api/1/topics/community-garden/resources/";

        [Fact]
        public void Parse_ReadsEveryPartOfATopicFile()
        {
            XMLTopic topic = TestData.ParseTopic(TestData.LoadTopic("community-garden"), MEDIA);

            Assert.Equal("community-garden", topic.Id);
            Assert.Equal("Community", topic.Category);
            Assert.Equal("en-AU", topic.Language.Name);
            // Inline markup in the consent message is kept as text.
            Assert.Contains("<b>without your name</b>", topic.ConsentMessage);
            Assert.StartsWith("Thank you", topic.ConsentDisagreeMessage);

            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, topic.Statements.Select(s => s.Id));
            Statement first = topic.Statements[0];
            Assert.Equal("The garden should grow food for the neighbourhood.", first.Text);
            // The sample gives the first statement a text size of 16, and a statement with none
            // reads as 0.
            Assert.Equal(16u, first.TextSize);
            Assert.Equal(0u, topic.Statements[1].TextSize);
            Assert.Equal("img/lot-plan.png", first.Image.File);
            Assert.Equal("A plan of the lot", first.Image.Alt);
            Assert.Equal(new Uri(MEDIA + "img/lot-plan.png"), first.Image.Uri);
            // A statement without an image has a null Image.
            Assert.Null(topic.Statements[1].Image);

            // Three columns holding 1, 3 and 1 statements, with ids centred on zero.
            Assert.Equal(new[] { 1, 3, 1 }, topic.Layout.ToArray());
            Assert.Equal(new[] { -1, 0, 1 }, topic.Layout.Columns.Select(c => c.Id));
            Assert.Equal("#FFFFC0C0", topic.Layout.Columns[0].Colour);
            Assert.Equal(new[] { "Disagree", "Unsure", "Agree" }, topic.RoughSort.Select(a => a.Title));
            Assert.Equal("#FFE6FFE6", topic.RoughSort[2].Colour);

            Assert.Equal(new[] { SurveyQuestion.SurveyQuestionType.text, SurveyQuestion.SurveyQuestionType.yesno, SurveyQuestion.SurveyQuestionType.yestext, SurveyQuestion.SurveyQuestionType.selection },
                topic.SurveyQuestions.Select(q => q.Type));
            Assert.Equal(new[] { true, false, false, true }, topic.SurveyQuestions.Select(q => q.Required));
            Assert.Equal("What is your postcode?", topic.SurveyQuestions[0].Text);
            // A text question has no options, so Options is null.
            Assert.Null(topic.SurveyQuestions[0].Options);
            Assert.Equal("How often would you visit?", topic.SurveyQuestions[3].Text);
            Assert.Equal(new[] { "Weekly", "Monthly", "Rarely" }, topic.SurveyQuestions[3].Options);

            // The checksum is 32 lowercase hex digits.
            Assert.Matches("^[0-9a-f]{32}$", topic.Checksum);
        }

        [Fact]
        public void Checksum_FollowsTheWordingAndNotTheOrder()
        {
            string checksum = TestData.ParseTopic(TestData.LoadTopic("community-garden"), MEDIA).Checksum;

            XDocument consent = TestData.LoadTopic("community-garden");
            consent.Descendants(TestData.TOPIC_NS + "message").Single().Value = "Do you agree?";
            // Changing the consent wording changes the checksum.
            Assert.NotEqual(checksum, TestData.ParseTopic(consent, MEDIA).Checksum);

            XDocument reordered = TestData.LoadTopic("community-garden");
            XElement statements = reordered.Descendants(TestData.TOPIC_NS + "statements").Single();
            // Reversing the statements keeps the checksum, so their order is not part of it.
            statements.ReplaceNodes(statements.Elements().Reverse().ToList());
            Assert.Equal(checksum, TestData.ParseTopic(reordered, MEDIA).Checksum);

            XDocument reworded = TestData.LoadTopic("community-garden");
            // Changing the first text element changes the checksum.
            reworded.Descendants(TestData.TOPIC_NS + "text").First().Value = "The garden should grow flowers.";
            Assert.NotEqual(checksum, TestData.ParseTopic(reworded, MEDIA).Checksum);
        }

        [Fact]
        public void Write_ThenParse_GivesTheSameTopic()
        {
            XMLTopic topic = TestData.ParseTopic(TestData.LoadTopic("community-garden"), MEDIA);
            MemoryStream stream = new MemoryStream();
            topic.Write(stream);

            // The same media location is used when parsing again, so the image URIs can be
            // compared directly.
            XMLTopic copy = TestData.ParseTopic(XDocument.Load(new MemoryStream(stream.ToArray())), MEDIA);

            Assert.Equal(topic.Checksum, copy.Checksum);
            Assert.Equal(topic.ConsentMessage, copy.ConsentMessage);
            Assert.Equal(topic.ConsentDisagreeMessage, copy.ConsentDisagreeMessage);
            // Each statement's id, text and size are joined into one string, so the lists can be
            // compared in one assertion.
            Assert.Equal(topic.Statements.Select(s => s.Id + s.Text + s.TextSize), copy.Statements.Select(s => s.Id + s.Text + s.TextSize));
            Assert.Equal(topic.Statements[0].Image.Uri, copy.Statements[0].Image.Uri);
            Assert.Equal(topic.Layout.Columns.Select(c => c.Id + c.Colour), copy.Layout.Columns.Select(c => c.Id + c.Colour));
            Assert.Equal(topic.RoughSort.Select(a => a.Title + a.Colour), copy.RoughSort.Select(a => a.Title + a.Colour));
            Assert.Equal(topic.SurveyQuestions.Select(q => q.Id + q.Type.ToString() + q.Required + q.Text), copy.SurveyQuestions.Select(q => q.Id + q.Type.ToString() + q.Required + q.Text));
            Assert.Equal(topic.SurveyQuestions[3].Options, copy.SurveyQuestions[3].Options);
        }

        [Fact]
        public void ParseTopics_ReadsATopicsList()
        {
            // Each topic in the list uses the topic namespace, and only the second topic has a
            // category.
            string list = "<topics xmlns='http://xml.example/schema/qsort-topics-v1'>"
                + "<topic xmlns='http://xml.example/schema/qsort-topic-v1'><id>a</id><title>A</title><description>d</description><language>en-AU</language></topic>"
                + "<topic xmlns='http://xml.example/schema/qsort-topic-v1'><id>b</id><title>B</title><description>d</description><category>Work</category><language>en-AU</language></topic>"
                + "</topics>";

            var topics = XMLTopic.ParseTopics(new MemoryStream(Encoding.UTF8.GetBytes(list)));

            Assert.Equal(new[] { "a", "b" }, topics.Select(t => t.Id));
            // A missing category is read as an empty string.
            Assert.Equal(new[] { "", "Work" }, topics.Select(t => t.Category));
        }

        [Fact]
        public void Parse_RefusesAnUnknownNamespace()
        {
            XDocument other = TestData.LoadTopic("remote-work");
            // Every element is moved to another namespace, and both Parse and ParseTopics throw on
            // it.
            foreach (XElement e in other.Descendants())
            {
                e.Name = "{http://xml.example/schema/other}" + e.Name.LocalName;
            }

            Assert.ThrowsAny<Exception>(() => TestData.ParseTopic(other, MEDIA));
            Assert.ThrowsAny<Exception>(() => XMLTopic.ParseTopics(new MemoryStream(Encoding.UTF8.GetBytes(other.ToString()))));
        }
    }
}
