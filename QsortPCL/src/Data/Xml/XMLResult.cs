/*
 * Holds one participant's finished sort of a topic: ids, language, user, times, topic checksum,
 * the statement ids placed in each column, and survey answers. ParseResults reads a multi-result
 * file and Parse(Stream) a single result, each choosing a reader from the root element's
 * namespace. ParseV1 fills the fields and hands the user element to XMLUser. Write emits the same
 * fields in the result v1 namespace, in the order ParseV1 reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace QsortPCL.Data.Xml
{
    /// <summary>
    /// Stores the result of a user's sort of a topic. Can be loaded from XML and converted back to an XML representation.
    /// </summary>
    public class XMLResult : Result
    {
        private const string V1_NS = "http://xml.example/schema/qsort-result-v1";
        private const string V2_NS = "http://xml.example/schema/qsort-result-v2";
        private const string RESULTS_V1_NS = "http://xml.example/schema/qsort-results-v1";
        private const string RESULTS_V2_NS = "http://xml.example/schema/qsort-results-v2";
        private const string DEFAULT_LANGUAGE = "en-us";

        private XMLUser user;
        private List<List<int>> results;

        #region static methods

        /// <summary>
        /// Every child of the results root counts as one result, and its inner elements are looked
        /// up in the single-result v1 namespace. A root in neither namespace throws.
        /// </summary>
        public static List<Result> ParseResults(System.IO.Stream xmlStream)
        {
            List<Result> results = new List<Result>();
            XDocument xml = XDocument.Load(xmlStream);
            if (xml.Element("{" + RESULTS_V1_NS + "}results") != null)
            {
                foreach (XElement xResult in xml.Element("{" + RESULTS_V1_NS + "}results").Elements())
                {
                    XMLResult result = new XMLResult();
                    result.Parse(xResult, "1");
                    results.Add(result);
                }
            }
            else if (xml.Element("{" + RESULTS_V2_NS + "}results") != null)
            {
                foreach (XElement xResult in xml.Element("{" + RESULTS_V2_NS + "}results").Elements())
                {
                    XMLResult result = new XMLResult();
                    result.Parse(xResult, "2");
                    results.Add(result);
                }
            }
            else
            {
                throw new Exception("Did not recognise the XML file format");
            }

            return results;
        }

        #endregion static methods

        #region Constructors

        /// <summary>
        /// Starts with en-us, an empty user and empty result and survey lists, which ParseV1 fills
        /// by calling into and appending to them.
        /// </summary>
        public XMLResult()
        {
            this.Language = new System.Globalization.CultureInfo(DEFAULT_LANGUAGE);
            this.user = new XMLUser();
            this.results = new List<List<int>>();
            this.SurveyResponses = new List<SurveyResponse>();
        }

        #endregion Constructors

        #region Properties

        public Guid Id { get; set; }

        public System.Globalization.CultureInfo Language { get; set; }

        public User User
        {
            get { return user; }
        }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public DateTime SubmissionTime { get; set; }

        public string TopicId { get; set; }

        public string TopicFileChecksum { get; set; }

        /// <summary>
        /// The outer list holds the columns in order, and each inner list the statement ids in that
        /// column. ParseV1 appends to whichever list is current.
        /// </summary>
        public List<List<int>> Results
        {
            get { return results; }
            set { results = value; }
        }

        public List<SurveyResponse> SurveyResponses { get; set; }

        #endregion Properties

        public void Parse(System.IO.Stream xmlStream)
        {
            XDocument xml = XDocument.Load(xmlStream);
            Parse(xml);
        }

        /// <summary>
        /// Takes an element that is already located, as ParseResults does; only "1" and "2" are
        /// accepted, and anything else throws.
        /// </summary>
        public void Parse(XElement xml, string version)
        {
            if (version == "1")
            {
                this.ParseV1(xml);
            }
            else if (version == "2")
            {
                this.ParseV2(xml);
            }
            else
            {
                throw new Exception("Did not recognise the XML file format");
            }
        }

        /// <summary>
        /// Always writes the result v1 namespace, whichever version was read. Language goes out
        /// through CultureInfo's ToString, its name such as en-US, which ParseV1 can read back.
        /// </summary>
        public void Write(System.IO.Stream xmlStream)
        {
            string ns = "{" + XMLResult.V1_NS + "}";
            XElement xResult = new XElement(ns + "result", new object[] {
                new XElement(ns + "id", this.Id),
                new XElement(ns + "language", this.Language)});

            // user
            if (this.User != null)
            {
                xResult.Add(((XMLUser)this.User).Write());
            }

            xResult.Add(new XElement(ns + "startTime", this.StartTime));
            xResult.Add(new XElement(ns + "endTime", this.EndTime));
            xResult.Add(new XElement(ns + "submissionTime", this.SubmissionTime));
            xResult.Add(new XElement(ns + "topicId", this.TopicId));
            xResult.Add(new XElement(ns + "topicFileChecksum", this.TopicFileChecksum));

            // results
            XElement xResults = new XElement(ns + "results");
            // Each inner list becomes a column with one statement element per id, so [[3, 7], [1]]
            // gives two columns, the first holding statements 3 and 7.
            foreach (List<int> column in this.Results)
            {
                XElement xColumn = new XElement(ns + "column");
                foreach (int id in column)
                {
                    xColumn.Add(new XElement(ns + "statement", new XAttribute("id", id)));
                }
                xResults.Add(xColumn);
            }
            xResult.Add(xResults);

            //XMLSurvey
            if ((this.SurveyResponses != null) && (this.SurveyResponses.Count > 0))
            {
                var xSurvey = new XElement(ns + "survey");
                foreach (SurveyResponse surveyResponse in this.SurveyResponses)
                {
                    XElement response = new XElement(ns + "response", new XAttribute("questionid", surveyResponse.QuestionId));
                    // A null answer is written as empty text and reads back as an empty string.
                    response.Value = surveyResponse.Text ?? "";
                    xSurvey.Add(response);
                }
                xResult.Add(xSurvey);
            }

            XDocument xml = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), xResult);
            xml.Save(xmlStream);
        }

        public override string ToString()
        {
            // Without a user, the UserId part is blank.
            return String.Format("Id={0} TopicId={1} UserId={2}", this.Id, this.TopicId, this.user != null ? this.user.Id : "");
        }

        #region private methods

        private void Parse(XDocument xml)
        {
            if (xml.Element("{" + V1_NS + "}result") != null)
            {
                this.ParseV1(xml.Element("{" + V1_NS + "}result"));
            }
            else if (xml.Element("{" + V2_NS + "}result") != null)
            {
                this.ParseV2(xml.Element("{" + V2_NS + "}result"));
            }
            else
            {
                throw new Exception("Did not recognise the XML file format");
            }
        }

        /// <summary>
        /// id, language, the three times, topicId, topicFileChecksum and results are required, and
        /// a missing one throws. The id must parse as a Guid and the times as dates.
        /// </summary>
        private void ParseV1(XElement xResult)
        {
            string ns = "{" + V1_NS + "}";
            this.Id = Guid.Parse(xResult.Element(ns + "id").Value.Trim());
            this.Language = new System.Globalization.CultureInfo(xResult.Element(ns + "language").Value.Trim());

            XElement xUser = xResult.Element(ns + "user");
            this.user.Parse(xUser, V1_NS);

            this.StartTime = DateTime.Parse(xResult.Element(ns + "startTime").Value.Trim());
            this.EndTime = DateTime.Parse(xResult.Element(ns + "endTime").Value.Trim());
            this.SubmissionTime = DateTime.Parse(xResult.Element(ns + "submissionTime").Value.Trim());
            this.TopicId = xResult.Element(ns + "topicId").Value.Trim();
            this.TopicFileChecksum = xResult.Element(ns + "topicFileChecksum").Value.Trim();

            XElement xResults = xResult.Element(ns + "results");
            // Every child of results is taken as a column, and every child of a column as a
            // statement with an id attribute, whatever their element names.
            foreach (XElement xColumn in xResults.Elements())
            {
                List<int> column = new List<int>();
                foreach (XElement xCard in xColumn.Elements())
                {
                    column.Add(int.Parse(xCard.Attribute("id").Value.Trim()));
                }
                this.results.Add(column);
            }

            //Survey
            var xSurvey = xResult.Element(ns + "survey");
            if (xSurvey != null)
            {
                foreach (XElement xQuestion in xSurvey.Elements())
                {
                    int questionId = 0;
                    string text = "";

                    // questionid is required and not trimmed, and the answer text is kept exactly,
                    // including surrounding whitespace.
                    questionId = int.Parse(xQuestion.Attribute("questionid").Value);

                    if (xQuestion.Value != null)
                    {
                        text = xQuestion.Value;
                    }
                    this.SurveyResponses.Add(new SurveyResponse(questionId, text));
                }
            }
        }

        private void ParseV2(XElement xml)
        {
            throw new Exception("v2 not implemented");
        }

        #endregion private methods
    }
}
