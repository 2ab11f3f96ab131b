/*
 * Holds a sort topic: descriptive fields, consent text, statements, layout, rough-sort areas and
 * survey questions, and maps them to and from XML. ParseTopics and Parse(Stream) choose a reader
 * from the root namespace and pass each topic element to ParseV1 or ParseV2. ParseV1 fills the
 * fields and hands statements to XMLStatement and the layout to XMLLayout. Relative media paths
 * are resolved against mediaLocation while parsing, so SetMediaLocation must come first to take
 * effect. Only Parse(Stream) computes Checksum, an MD5 over the topic's texts, and Write emits the
 * v1 format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using xBrainLab.Security.Cryptography;

namespace QsortPCL.Data.Xml
{
    /// <summary>
    /// Stores the statements and other information for a topic. Can be loaded from XML and converted back to an XML representation.
    /// </summary>
    public class XMLTopic : Topic
    {
        private const string V1_NS = "http://xml.example/schema/qsort-topic-v1";
        private const string V2_NS = "http://xml.example/schema/qsort-topic-v2";
        private const string TOPICS_V1_NS = "http://xml.example/schema/qsort-topics-v1";
        private const string TOPICS_V2_NS = "http://xml.example/schema/qsort-topics-v2";
        private const string DEFAULT_LANGUAGE = "en-us";
        /// <summary>
        /// Prefix put before relative icon paths in ParseUri and passed to every parsed statement,
        /// unless SetMediaLocation replaces it.
        /// </summary>
        private const string DEFAULT_MEDIA_LOCATION = "c:/";

        private List<Statement> statements;
        private string mediaLocation;

        /// <summary>
        /// Starts with en-us, the default media location and empty statement, rough-sort and survey
        /// lists, which ParseV1 appends to. Layout stays null until a layout element is parsed.
        /// </summary>
        public XMLTopic()
        {
            statements = new List<Statement>();
            this.Language = new System.Globalization.CultureInfo(DEFAULT_LANGUAGE);
            this.mediaLocation = DEFAULT_MEDIA_LOCATION;
            this.RoughSort = new List<RoughSortArea>();
            this.SurveyQuestions = new List<SurveyQuestion>();
        }

        #region static methods

        /// <summary>
        /// Each child of the topics root is one topic, read with the single-topic v1 names. Topics
        /// read this way get no Checksum, because only Parse(Stream) computes it. A root in neither
        /// namespace throws.
        /// </summary>
        public static List<Topic> ParseTopics(System.IO.Stream xmlStream)
        {
            List<Topic> topics = new List<Topic>();
            XDocument xml = XDocument.Load(xmlStream);
            if (xml.Element("{" + TOPICS_V1_NS + "}topics") != null)
            {
                foreach (XElement xTopic in xml.Element("{" + TOPICS_V1_NS + "}topics").Elements())
                {
                    XMLTopic topic = new XMLTopic();
                    topic.Parse(xTopic, "1");
                    topics.Add(topic);
                }
            }
            else if (xml.Element("{" + TOPICS_V2_NS + "}topics") != null)
            {
                foreach (XElement xTopic in xml.Element("{" + TOPICS_V2_NS + "}topics").Elements())
                {
                    XMLTopic topic = new XMLTopic();
                    topic.Parse(xTopic, "2");
                    topics.Add(topic);
                }
            }
            else
            {
                throw new Exception("Did not recognise the XML file format");
            }
            return topics;
        }

        #endregion static methods

        #region Constructors


        #endregion Constructors

        #region Properties

        public string Id { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public System.Globalization.CultureInfo Language { get; set; }

        public string ConsentMessage { get; set; }

        public string ConsentDisagreeMessage { get; set; }

        public List<Statement> Statements
        {
            get { return statements; }
        }

        public Layout Layout { get; set; }

        public List<RoughSortArea> RoughSort { get; set; }

        public List<SurveyQuestion> SurveyQuestions { get; set; }

        /// <summary>
        /// Set only by CalculateChecksum, so it stays null until Parse(Stream) has run.
        /// </summary>
        public string Checksum { get; private set; }

        #endregion Properties

        /// <summary>
        /// Sets the location of all media files.
        /// </summary>
        /// <param name="path">the default media location.</param>
        public void SetMediaLocation(string path)
        {
			// The value is read only while statements and icons are parsed, so changing it after
			// Parse leaves already parsed paths as they were.
			mediaLocation = path;
		}

        public void AddStatement(Statement statement)
        {
            this.statements.Add(statement);
        }

        public void Parse(System.IO.Stream xmlStream)
        {
            XDocument xml = XDocument.Load(xmlStream);
            Parse(xml);

            // calculting the checksum; the stream is not read again, so one that cannot seek is
            // left as it is
            if (xmlStream.CanSeek)
            {
                xmlStream.Seek(0, System.IO.SeekOrigin.Begin);
            }
            // The checksum is built from the fields just parsed, so it has to follow Parse.
            CalculateChecksum(xmlStream);
        }

        /// <summary>
        /// Takes an element that is already located, as ParseTopics does; only "1" and "2" are
        /// accepted.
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
        /// Always writes the v1 topic namespace, with elements in the order ParseV1 reads them.
        /// Language is written as its culture name, such as en-US.
        /// </summary>
        public void Write(System.IO.Stream xmlStream)
        {
            string ns = "{" + V1_NS + "}";
            XElement xTopic = new XElement(ns + "topic", new object[] {
                new XElement(ns + "id", this.Id),
                new XElement(ns + "title", this.Title),
                new XElement(ns + "description", this.Description),
                new XElement(ns + "category", this.Category),
                new XElement(ns + "language", this.Language.Name)});

            // consent
            if (this.ConsentMessage != null)
            {
                var xConsent = new XElement(ns + "consent");
                var xConsentMessage = new XElement(ns + "message");
                // Text containing '<' goes into a CDATA section so the markup stays literal text.
                // Other text is set as the element value and escaped by LINQ to XML. Either form
                // reads back as the same string, apart from trimming.
                if (this.ConsentMessage.IndexOf('<') >= 0)
                {
                    xConsentMessage.Add(new XCData(this.ConsentMessage));
                }
                else
                {
                    xConsentMessage.Value = this.ConsentMessage;
                }
                xConsent.Add(xConsentMessage);
                // A disagree message is written only inside consent, so it is dropped when
                // ConsentMessage is null.
                if (this.ConsentDisagreeMessage != null)
                {
                    var xDisagreeMessage = new XElement(ns + "disagreeMessage");
                    if (this.ConsentDisagreeMessage.IndexOf('<') >= 0)
                    {
                        xDisagreeMessage.Add(new XCData(this.ConsentDisagreeMessage));
                    }
                    else
                    {
                        xDisagreeMessage.Value = this.ConsentDisagreeMessage;
                    }
                    xConsent.Add(xDisagreeMessage);
                }
                xTopic.Add(xConsent);
            }

            // statements
            XElement xStatements = new XElement(ns + "statements");
            foreach (Statement statement in this.statements)
            {
                // Every statement must be an XMLStatement and the layout an XMLLayout, or the cast
                // throws an InvalidCastException.
                xStatements.Add(((XMLStatement)statement).Write());
            }
            xTopic.Add(xStatements);

            // layout
            if (this.Layout != null)
            {
                xTopic.Add(((XMLLayout)this.Layout).Write());
            }

            //XMLRoughSort
            if ((this.RoughSort != null) && (this.RoughSort.Count > 0))
            {
                var xRoughSort = new XElement(ns + "roughSort");
                foreach (RoughSortArea roughSortArea in this.RoughSort)
                {
                    var xArea = new XElement(ns + "area");

                    // Writing IconFile rather than the resolved Uri keeps the path as the file had
                    // it, so a relative path is resolved again against the media location on the
                    // next parse.
                    if (roughSortArea.Icon != null)
                    {
                        xArea.Add(new XAttribute("icon", roughSortArea.IconFile));
                    }

                    // Empty titles and colours are left out, and ParseV1 then reads them back as
                    // null rather than empty.
                    if ((roughSortArea.Title != null) && (roughSortArea.Title.Length > 0))
                    {
                        xArea.Add(new XAttribute("title", roughSortArea.Title));
                    }

                    if ((roughSortArea.Colour != null) && (roughSortArea.Colour.Length > 0))
                    {
                        xArea.Add(new XAttribute("colour", roughSortArea.Colour));
                    }

                    xRoughSort.Add(xArea);
                }
                xTopic.Add(xRoughSort);
            }

            //XMLSurvey
            if ((this.SurveyQuestions != null) && (this.SurveyQuestions.Count > 0))
            {
                var xSurvey = new XElement(ns + "survey");
                foreach (SurveyQuestion surveyQuestion in this.SurveyQuestions)
                {
                    XElement question = null;

                    // Selection questions use the extended form with text and option children,
                    // while every other type keeps its text as the element value. ParseV1 picks
                    // the form by element name.
                    if (surveyQuestion.Type == SurveyQuestion.SurveyQuestionType.selection)
                    {
                        question = new XElement(ns + "question-extended");
                        if (surveyQuestion.Text != null)
                        {
                            var xText = new XElement(ns + "text");
                            xText.Value = surveyQuestion.Text;
                            question.Add(xText);
                        }

                        if (surveyQuestion.Options != null)
                        {
                            foreach (string option in surveyQuestion.Options)
                            {
                                var xOption = new XElement(ns + "option");
                                xOption.Value = option;
                                question.Add(xOption);
                            }
                        }
                    }
                    else
                    {
                        question = new XElement(ns + "question");
                        question.Value = surveyQuestion.Text ?? "";
                    }

                    question.Add(new XAttribute("id", surveyQuestion.Id));
                    // The type is written by enum name and required as true or false. ParseV1
                    // reads both back, matching the type case-insensitively.
                    question.Add(new XAttribute("type", surveyQuestion.Type));
                    question.Add(new XAttribute("required", surveyQuestion.Required));

                    xSurvey.Add(question);
                }
                xTopic.Add(xSurvey);
            }

            XDocument xml = new XDocument(new XDeclaration("1.0", "utf-8", "yes"), xTopic);
            xml.Save(xmlStream);
        }

        #region private methods

        /// <summary>
        /// The root's namespace alone decides between v1 and v2, and any other root throws.
        /// </summary>
        private void Parse(XDocument xml)
        {
            if (xml.Element("{" + V1_NS + "}topic") != null)
            {
                this.ParseV1(xml.Element("{" + V1_NS + "}topic"));
            }
            else if (xml.Element("{" + V2_NS + "}topic") != null)
            {
                this.ParseV2(xml.Element("{" + V2_NS + "}topic"));
            }
            else
            {
                throw new Exception("Did not recognise the XML file format");
            }
        }

        private void ParseV1(XElement topic)
        {
            string ns = "{" + V1_NS + "}";
            // id, title, description and language are required and throw if missing, while
            // category defaults to empty. All of them are trimmed.
            this.Id = topic.Element(ns + "id").Value.Trim();
            this.Title = topic.Element(ns + "title").Value.Trim();
            this.Description = topic.Element(ns + "description").Value.Trim();
            if (topic.Element(ns + "category") != null)
            {
                this.Category = topic.Element(ns + "category").Value.Trim();
            }
            else
            {
                this.Category = "";
            }
            this.Language = new System.Globalization.CultureInfo(topic.Element(ns + "language").Value.Trim());

            // consent
            if (topic.Element(ns + "consent") != null)
            {
                // Inside consent the message element is required, but disagreeMessage may be
                // absent, which leaves ConsentDisagreeMessage unchanged.
                var xMessage = topic.Element(ns + "consent").Element(ns + "message");
                this.ConsentMessage = xMessage.Value.Trim();
                var xDisagreeMessage = topic.Element(ns + "consent").Element(ns + "disagreeMessage");
                if (xDisagreeMessage != null)
                {
                    this.ConsentDisagreeMessage = xDisagreeMessage.Value.Trim();
                }
            }

            // cards
            var xStatements = topic.Element(ns + "statements");
            if (xStatements != null)
            {
                foreach (XElement xStatement in xStatements.Elements())
                {
                    XMLStatement statement = new XMLStatement();
                    // Each statement gets the topic's current media location before it parses.
                    statement.SetMediaLocation(this.mediaLocation);
                    statement.Parse(xStatement, V1_NS);
                    this.statements.Add(statement);
                }
            }

            // layout
            var xLayout = topic.Element(ns + "layout");
            if (xLayout != null)
            {
                // Layout is replaced only when the element exists; otherwise it keeps its value,
                // which is null on a new topic.
                this.Layout = new XMLLayout();
                ((XMLLayout)this.Layout).Parse(xLayout, V1_NS);
            }

            //RoughSort
            var xRoughSort = topic.Element(ns + "roughSort");
            if (xRoughSort != null)
            {
                // Only children named area count. An icon that is neither an absolute URI nor
                // resolvable under mediaLocation makes ParseUri throw, which ends the parse.
                foreach (XElement xArea in xRoughSort.Elements(ns + "area"))
                {
                    Uri icon = null;
                    string iconFile = null;
                    string title = null;
                    string colour = null;

                    if (xArea.Attribute("icon") != null)
                    {
                        iconFile = xArea.Attribute("icon").Value.Trim();
                        icon = ParseUri(iconFile);
                    }

                    if (xArea.Attribute("title") != null)
                    {
                        title = xArea.Attribute("title").Value.Trim();
                    }

                    if (xArea.Attribute("colour") != null)
                    {
                        colour = xArea.Attribute("colour").Value.Trim();
                    }
                    RoughSort.Add(new RoughSortArea(icon, iconFile, title, colour));
                }
            }

            //Survey
            var xSurvey = topic.Element(ns + "survey");
            if (xSurvey != null)
            {
                foreach (XElement xQuestion in xSurvey.Elements())
                {
                    int id = 0;
                    SurveyQuestion.SurveyQuestionType type = SurveyQuestion.SurveyQuestionType.text;
                    bool required = false;
                    string text = "";
                    List<string> options = null;

                    // A missing or non-numeric id throws, as does a type that names no enum
                    // member. required defaults to false.
                    id = int.Parse(xQuestion.Attribute("id").Value);
                    type = (SurveyQuestion.SurveyQuestionType)Enum.Parse(typeof(SurveyQuestion.SurveyQuestionType), xQuestion.Attribute("type").Value, true);

                    if (xQuestion.Attribute("required") != null)
                    {
                        required = bool.Parse(xQuestion.Attribute("required").Value);
                    }

                    if (xQuestion.Name.LocalName == "question-extended")
                    {
                        var xText = xQuestion.Element(ns + "text");
                        if (xText != null)
                        {
                            text = xText.Value.Trim();
                        }

                        // Elements never returns null, so an extended question always gets an
                        // options list, empty when it has no option elements, while a plain
                        // question keeps null. Option text is not trimmed.
                        var xOptions = xQuestion.Elements(ns + "option");
                        if (xOptions != null)
                        {
                            options = new List<string>();
                            foreach (XElement xOption in xOptions)
                            {
                                options.Add(xOption.Value);
                            }
                        }
                    }
                    else
                    {
                        if (xQuestion.Value != null)
                        {
                            text = xQuestion.Value.Trim();
                        }
                    }
                    SurveyQuestions.Add(new SurveyQuestion(id, type, required, text, options));
                }
            }
        }

        private void ParseV2(XElement xml)
        {
            throw new Exception("v2 not implemented");
        }

        private Uri ParseUri(string sUri)
        {
            Uri uri = null;
            Exception exc = null;
            try
            {
                // attempt to parse the uri normally
                uri = new Uri(sUri);
            }
            catch (Exception e)
            {
                exc = e;
            }

            if (exc != null)
            {
                // attempt to treat the uri as a relative file url
                try
                {
                    uri = new Uri(new Uri("file://"), mediaLocation + sUri);
                }
                catch (Exception)
                {
                    throw exc;
                }
            }

            return uri;
        }

        /// <summary>
        /// Concatenates the trimmed consent message, then statement texts sorted by Id, then survey
        /// question texts sorted by Id, and hashes their UTF-8 bytes with MD5. Reordering
        /// statements or questions in the file, or changing surrounding whitespace, leaves the
        /// checksum unchanged. Title, description, layout and rough-sort areas play no part, and
        /// null statements or texts add nothing.
        /// </summary>
        private void CalculateChecksum(System.IO.Stream stream)
        {
            StringBuilder buffer = new StringBuilder();
            
            if (this.ConsentMessage != null)
            {
                buffer.Append(this.ConsentMessage.Trim());
            }

            if (this.statements != null)
            {
                Statement[] sorted = this.statements.OrderBy(s => s.Id).ToArray();
                foreach (Statement s in sorted)
                {
                    buffer.Append(s == null || s.Text == null ? "" : s.Text.Trim());
                }
            }
           
            if (this.SurveyQuestions != null)
            {
                SurveyQuestion[] sorted = this.SurveyQuestions.OrderBy(s => s.Id).ToArray();
                foreach (SurveyQuestion s in sorted)
                {
                    buffer.Append(s == null || s.Text == null ? "" : s.Text.Trim());
                }
            }
            

            // The exact text to be hashed is logged at info level first.
            Logging.Instance.info(buffer.ToString());

            this.Checksum = MD5.GetHashString(System.Text.Encoding.UTF8.GetBytes(buffer.ToString()));
        }

        #endregion private methods
    }
}
