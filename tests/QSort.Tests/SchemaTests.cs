/*
 * Checks the topic schema with a validating XmlReader that collects its messages instead of
 * throwing. A sample topic file and a topic written by XMLTopic must both give no messages. A
 * topic without its title, one with an unknown question type, and one with both faults must each
 * be reported.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using QsortPCL.Data.Xml;
using Xunit;

namespace QSort.Tests
{
    /// <summary>
    /// schema/topic-v1.xsd, used as MainWindow.ValidateTopicsXML uses it.
    /// </summary>
    public class SchemaTests
    {
        /// <summary>
        /// Because a ValidationEventHandler is set, schema errors and warnings are added to the
        /// list and reading goes on, so an empty list means the document is valid.
        /// </summary>
        private static List<string> Validate(XDocument topic)
        {
            List<string> errors = new List<string>();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            // These flags make inline schemas and schemaLocation hints count, and make warnings
            // reported too.
            settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationEventHandler += (sender, e) => errors.Add(e.Message);
            // The null target namespace is taken from the schema file, which sits beside the test
            // binaries.
            settings.Schemas.Add(null, Path.Combine(System.AppContext.BaseDirectory, "schema", "topic-v1.xsd"));

            using (XmlReader reader = XmlReader.Create(new StringReader(topic.ToString()), settings))
            {
                // Validation happens as the reader moves through the nodes, so the empty loop
                // reads the whole document.
                while (reader.Read())
                {
                }
            }
            return errors;
        }

        [Fact]
        public void Schema_AcceptsTopicFilesAndWrittenTopics_AndRefusesBrokenOnes()
        {
            XDocument full = TestData.LoadTopic("community-garden");
            Assert.Empty(Validate(full));

            // A topic that XMLTopic writes has to pass the same schema as the topic files.
            MemoryStream written = new MemoryStream();
            TestData.ParseTopic(full, "/media/").Write(written);
            Assert.Empty(Validate(XDocument.Load(new MemoryStream(written.ToArray()))));

            // Once an element's content is out of order the rest of it is not checked, so the two
            // faults are tried apart as well as together.
            XDocument noTitle = TestData.LoadTopic("community-garden");
            // The validator reports the element it finds where title should be, so its message
            // names description.
            noTitle.Root.Element(TestData.TOPIC_NS + "title").Remove();
            XDocument unknownType = TestData.LoadTopic("community-garden");
            unknownType.Descendants(TestData.TOPIC_NS + "question").First().SetAttributeValue("type", "essay");
            // This copies unknownType, so it has both faults.
            XDocument both = new XDocument(unknownType);
            both.Root.Element(TestData.TOPIC_NS + "title").Remove();

            Assert.Contains(Validate(noTitle), e => e.Contains("description"));
            Assert.Contains(Validate(unknownType), e => e.Contains("essay"));
            Assert.NotEmpty(Validate(both));
        }
    }
}
