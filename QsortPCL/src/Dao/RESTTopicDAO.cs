/*
 * Reads topics and their resource listings from a versioned REST API. Read, list and listResource
 * each send a GET relative to the stored base address. On a non-success status they pass the
 * response body to QSortError, which always throws. On success, the XML body goes to XMLTopic for
 * topics, or to XDocument for resources, which become ImageMediaElement objects. GetResourcePath
 * builds the absolute resources folder URL that Read and listResource attach to topics and images.
 * Create, Update and Delete throw without contacting the server.
 */
using QsortPCL.Data;
using QsortPCL.Data.Xml;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Xml.Linq;

namespace QsortPCL.Dao
{
    /// <summary>
    /// Implementation of QSortPCL Topic DAO pattern using a REST API
    /// </summary>
    public class RESTTopicDAO : TopicDAO
    {
        #region defines
        private const string APIVersion = "1";
        #endregion

        #region internals
        private string clientId;
        private string apiUri;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="apiUri">base address of the API; a trailing slash is added if missing</param>
        public RESTTopicDAO(string clientID, string apiUri)
        {
            clientId = clientID;

            // A null or empty base address is rejected here, so later "new Uri(apiUri)" calls
            // never see an empty string.
            if (apiUri == null || apiUri.Length == 0)
            {
                throw new Exception("apiUri has not been set");
            }

            // The trailing slash makes relative paths such as "1/topics" resolve beneath the base
            // path rather than replacing its last segment.
            if (!apiUri.EndsWith("/"))
            {
                apiUri += "/";
            }
            this.apiUri = apiUri;
        }

        /// <summary>
        /// Utility function to get the resource path.
        /// </summary>
        public string GetResourcePath(Topic topic)
        {
            return this.apiUri + APIVersion + "/topics/" + topic.Id + "/resources/";
        }

        #region from DAO
        public void Create(Topic element)
        {
            throw new Exception("Not implemented");
        }

        public Topic Read(string id)
        {
            // Requests "1/topics/{id}". The parsing below runs only for a success status, because
            // QSortError throws on every path.
            using (var client = new HttpClient() { BaseAddress = new Uri(apiUri) })
            using (var response = client.GetAsync(APIVersion + "/topics/" + id).Result)
            {
                // oh no... an exception!
                if (!response.IsSuccessStatusCode)
                {
                    StreamReader sr = new StreamReader(response.Content.ReadAsStreamAsync().Result);
                    QSortError(sr.ReadToEnd());
                }

                // The Id comes from the argument, not the response, and the media location is set
                // on the topic before Parse reads the body.
                XMLTopic topic = new XMLTopic();
                topic.Id = id;
                topic.SetMediaLocation(GetResourcePath(topic));
                topic.Parse(response.Content.ReadAsStreamAsync().Result);
                return topic;
            }
        }

        public void Update(Topic element)
        {
            throw new Exception("Not implemented");
        }

        public void Delete(Topic element)
        {
            throw new Exception("Not implemented");
        }

        public List<Topic> list()
        {
            using (var client = new HttpClient() { BaseAddress = new Uri(apiUri) })
            using (var response = client.GetAsync(APIVersion + "/topics").Result)
            {
                // oh no... an exception!
                if (!response.IsSuccessStatusCode)
                {
                    StreamReader sr = new StreamReader(response.Content.ReadAsStreamAsync().Result);
                    QSortError(sr.ReadToEnd());
                }

                // The whole success body goes to XMLTopic.ParseTopics, which produces the returned
                // list.
                return XMLTopic.ParseTopics(response.Content.ReadAsStreamAsync().Result);
            }
        }

        /// <summary>
        /// Expects a body shaped like
        /// &lt;resources&gt;&lt;item&gt;&lt;fileName/&gt;&lt;size/&gt;&lt;lastModifiedTime/&gt;&lt;/item&gt;...&lt;/resources&gt;.
        /// Every child of the root becomes an ImageMediaElement, whatever its element name.
        /// </summary>
        public List<MediaElement> listResource(Topic element)
        {
            XDocument xdoc;
            using (var client = new HttpClient() { BaseAddress = new Uri(apiUri) })
            using (var response = client.GetAsync(APIVersion + "/topics/" + element.Id + "/resources").Result)
            {
                // oh no... an exception!
                if (!response.IsSuccessStatusCode)
                {
                    StreamReader sr = new StreamReader(response.Content.ReadAsStreamAsync().Result);
                    QSortError(sr.ReadToEnd());
                }

                // The document is loaded before the using blocks dispose the response, and the
                // elements are walked after that.
                xdoc = XDocument.Load(response.Content.ReadAsStreamAsync().Result);
            }

            List<MediaElement> list = new List<MediaElement>();
            // A document whose root is not named "resources" yields an empty list instead of an
            // error.
            if (xdoc.Element("resources") != null)
            {
                foreach (XElement e in xdoc.Element("resources").Elements())
                {
                    // Alt is never filled in. A missing child element leaves its default: File and
                    // Uri null, Size 0, LastModified DateTime.MinValue.
                    ImageMediaElement image = new ImageMediaElement();
                    XElement resource;

                    resource = e.Element("fileName");
                    if (resource != null)
                    {
                        image.File = resource.Value.Trim();
                        image.Uri = new Uri(this.GetResourcePath(element) + image.File);
                    }

                    resource = e.Element("size");
                    if (resource != null)
                    {
                        // Int64.Parse throws a FormatException on non-numeric text, which ends the
                        // whole listing.
                        image.Size = Int64.Parse(resource.Value.Trim());
                    }

                    resource = e.Element("lastModifiedTime");
                    if (resource != null)
                    {
                        // Read with the invariant culture, so every device reads the same date.
                        image.LastModified = DateTime.Parse(resource.Value.Trim(), CultureInfo.InvariantCulture);
                    }

                    list.Add(image);
                }
            }

            return list;
        }
        #endregion

        /// <summary>
        /// Turns an error body into a DAO exception in the same way as RESTResultDAO.QSortError.
        /// Known reasons map to specific types, and anything else, including a body without
        /// "&lt;error&gt;", becomes a DAOFatalException. It always throws.
        /// </summary>
        private void QSortError(string error)
        {
            string reasonText = "";
            string messageText = "";
            if (error.Contains("<error>"))
            {
                int start = error.IndexOf("<reason>") + 8;
                int end = error.IndexOf("</reason>");

                if (start > 8 && end > 0)
                {
                    reasonText = error.Substring(start, (end - start));
                }

                start = error.IndexOf("<message>") + 9;
                end = error.IndexOf("</message>");

                if (start > 9 && end > 0)
                {
                    messageText = error.Substring(start, (end - start));
                }

                if (reasonText == "DAOKeyConflictException")
                {
                    throw new DAOItemExistsException(messageText);
                }

                if (reasonText == "DAOFatalException")
                {
                    throw new DAOFatalException(messageText);
                }

                if (reasonText == "ResultAlreadyExistsException")
                {
                    throw new DAOResultAlreadyExistsException(messageText);
                }

                throw new DAOFatalException(messageText);
            }

            if (messageText == "")
            {
                throw new DAOFatalException(error);
            }
        }
    }
}
