/*
 * Sends Result objects to a versioned REST API as XML text. Create and Update accept only an
 * XMLResult. They serialize it with Write into a memory stream, read that back as UTF-8 and send
 * it by POST or PUT to "1/results/{Id}" under the base address. Create(result) calls Create with
 * force set to false. A non-success response has its body passed to QSortError, which turns the
 * server's XML error reason into a DAO exception. Read, Delete and list throw without contacting
 * the server.
 */
using QsortPCL.Data;
using QsortPCL.Data.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace QsortPCL.Dao
{
    public class RESTResultDAO : ResultDAO
    {
        #region defines
        /// <summary>
        /// Version segment placed first in every request path, as in "1/results/42".
        /// </summary>
        private const string APIVersion = "1";
        #endregion

        #region internals
        private string clientId;
        private string apiUri;
        #endregion

        #region from DAO
        public RESTResultDAO(string clientID, string apiUri)
        {
            clientId = clientID;
            // The slash is appended every time; without it, Uri resolution would replace the last
            // segment of the base path instead of adding to it.
            this.apiUri = apiUri + "/";
        }

        public void Create(Result result, bool force)
        {
            // Any other Result subtype is rejected before anything is sent, because only XMLResult
            // can serialize itself here.
            if (!(result is XMLResult))
            {
                throw new Exception("RESTResultDAO requires XML result objects.");
            }

            MemoryStream ms = new MemoryStream();
            XMLResult xmlResult = (XMLResult)result;
            xmlResult.Write(ms);

            // Writing moves the stream position to the end, so the stream is rewound before
            // reading, or the reader would see no content.
            ms.Seek(0, SeekOrigin.Begin);
            string content;
            using (StreamReader sr = new StreamReader(ms, Encoding.UTF8))
            {
                content = sr.ReadToEnd();
            }

            using (var client = new HttpClient() { BaseAddress = new Uri(apiUri) })
            using (var response = client.PostAsync(APIVersion + "/results/" + result.Id + (force ? "?force=true" : ""), new StringContent(content)).Result)
            {
                // oh no... an exception!
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read in full and handed to QSortError, which throws on
                    // every path, so Create never returns normally after a failed status.
                    StreamReader sr = new StreamReader(response.Content.ReadAsStreamAsync().Result);
                    QSortError(sr.ReadToEnd());
                }
            }
        }

        public void Create(Result result)
        {
            // A plain Create does not pass the force query parameter.
            Create(result, false);
        }

        public Result Read(string id)
        {
            throw new Exception("Server communications not implemented");
        }

        public void Update(Result result)
        {
            if (!(result is XMLResult))
            {
                throw new Exception("RESTResultDAO requires XML result objects.");
            }

            MemoryStream ms = new MemoryStream();
            XMLResult xmlResult = (XMLResult)result;
            xmlResult.Write(ms);

            ms.Seek(0, SeekOrigin.Begin);
            string content;
            using (StreamReader sr = new StreamReader(ms, Encoding.UTF8))
            {
                content = sr.ReadToEnd();
            }

            using (var client = new HttpClient() { BaseAddress = new Uri(apiUri) })
            using (var response = client.PutAsync(APIVersion + "/results/" + result.Id, new StringContent(content)).Result)
            {
                // oh no... an exception!
                if (!response.IsSuccessStatusCode)
                {
                    StreamReader sr = new StreamReader(response.Content.ReadAsStreamAsync().Result);
                    QSortError(sr.ReadToEnd());
                }
            }
        }

        public void Delete(Result element)
        {
            throw new Exception("Server communications not implemented");
        }

        public List<Result> list()
        {
            throw new Exception("Server communications not implemented");
        }

        /// <summary>
        /// Pulls the reason and message out of an XML error body by plain string search rather than
        /// XML parsing, then throws. Every path throws, so callers never continue past it.
        /// </summary>
        private void QSortError(string error)
        {
            string reasonText = "";
            string messageText = "";
            if (error.Contains("<error>"))
            {
                // A missing tag gives IndexOf -1, so start becomes 7 and fails the "> 8" test. For
                // "<error><reason>X</reason>", "<reason>" is at 7, start is 15, end is 16, and the
                // substring is "X".
                int start = error.IndexOf("<reason>") + 8;
                int end = error.IndexOf("</reason>");

                if (start > 8 && end > 0)
                {
                    reasonText = error.Substring(start, (end - start));
                }

                // Same search for the message, with 9 as the length of "<message>".
                start = error.IndexOf("<message>") + 9;
                end = error.IndexOf("</message>");

                if (start > 9 && end > 0)
                {
                    messageText = error.Substring(start, (end - start));
                }

                // Known server reasons map to specific DAO exceptions, each carrying the extracted
                // message text.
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

                // An unknown or empty reason becomes a fatal error, even if the message is empty.
                throw new DAOFatalException(messageText);
            }

            // Reached only when the body has no "<error>" marker. messageText is still empty here,
            // so the raw body is thrown as a fatal error.
            if (messageText == "")
            {
                throw new DAOFatalException(error);
            }
        }
        #endregion
    }
}
