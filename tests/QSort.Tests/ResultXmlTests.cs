/*
 * Checks XMLResult by writing results to memory and parsing them back. One test round-trips a
 * single result, including user fields, times, groups, checksum and survey answers. The other
 * builds a results document from written results and reads it with ParseResults.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using QsortPCL.Data;
using QsortPCL.Data.Xml;
using Xunit;

namespace QSort.Tests
{
    /// <summary>
    /// Results written and read by XMLResult.
    /// </summary>
    public class ResultXmlTests
    {
        /// <summary>
        /// Parses a new stream over the written bytes, so no rewind is needed and the copy is built
        /// only from the XML.
        /// </summary>
        private static XMLResult RoundTrip(XMLResult result)
        {
            MemoryStream stream = new MemoryStream();
            result.Write(stream);
            XMLResult copy = new XMLResult();
            copy.Parse(new MemoryStream(stream.ToArray()));
            return copy;
        }

        [Fact]
        public void Write_ThenParse_GivesTheSameResult()
        {
            XMLResult result = TestData.NewResult("participant-7", "community-garden");
            result.User.Firstname = "Ana";
            result.User.Orgainsiation = "Lot 4";
            // NewResult leaves SubmissionTime unset, so a value is given here to check that it is
            // kept.
            result.SubmissionTime = new DateTime(2026, 12, 1, 9, 21, 0, DateTimeKind.Utc);
            // An answer without text is written as an empty element.
            result.SurveyResponses.Add(new SurveyResponse());

            XMLResult copy = RoundTrip(result);

            Assert.Equal(result.Id, copy.Id);
            Assert.Equal("participant-7", copy.User.Id);
            Assert.Equal("Ana", copy.User.Firstname);
            // Lastname was never set, so it comes back as null.
            Assert.Null(copy.User.Lastname);
            Assert.Equal("Lot 4", copy.User.Orgainsiation);
            // The parsed times are turned to UTC before they are compared with the UTC originals.
            Assert.Equal(result.StartTime, copy.StartTime.ToUniversalTime());
            Assert.Equal(result.EndTime, copy.EndTime.ToUniversalTime());
            Assert.Equal(result.SubmissionTime, copy.SubmissionTime.ToUniversalTime());
            Assert.Equal("community-garden", copy.TopicId);
            Assert.Equal(result.TopicFileChecksum, copy.TopicFileChecksum);
            Assert.Equal(result.Results, copy.Results);
            // Answers are compared as question id and text joined into one string, which includes
            // the added answer that has no text.
            Assert.Equal(result.SurveyResponses.Select(r => r.QuestionId + r.Text), copy.SurveyResponses.Select(r => r.QuestionId + r.Text));
        }

        [Fact]
        public void ParseResults_ReadsAResultsList()
        {
            XMLResult one = TestData.NewResult("p1", "remote-work");
            XMLResult two = TestData.NewResult("p2", "remote-work");
            // Each written result's root element is put inside a results element in the results
            // namespace.
            StringBuilder list = new StringBuilder("<results xmlns='http://xml.example/schema/qsort-results-v1'>");
            foreach (XMLResult result in new[] { one, two })
            {
                MemoryStream stream = new MemoryStream();
                result.Write(stream);
                // Appending an XElement to the StringBuilder adds its XML text.
                list.Append(System.Xml.Linq.XDocument.Load(new MemoryStream(stream.ToArray())).Root);
            }
            list.Append("</results>");

            var results = XMLResult.ParseResults(new MemoryStream(Encoding.UTF8.GetBytes(list.ToString())));

            // ParseResults keeps the document order.
            Assert.Equal(new[] { one.Id, two.Id }, results.Select(r => r.Id));
            Assert.Equal(new[] { "p1", "p2" }, results.Select(r => r.User.Id));
        }
    }
}
