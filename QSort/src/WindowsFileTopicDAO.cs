using System;
using System.Collections.Generic;
using System.IO;
using QsortPCL;
using QsortPCL.Data;
using QsortPCL.Data.Xml;
using QsortPCL.Dao;

namespace QSort
{
    /// <summary>
    /// Implementation of a TopicDAO which writes files to disk.
    /// </summary>
    public class WindowsFileTopicDAO : TopicDAO
    {
        /// <summary>
        /// Every topic lives in one file named from its id plus this extension inside this folder,
        /// so Create, FindFile and list must all agree on it.
        /// </summary>
        private static String DEFAULT_TOPIC_FOLDER = "topics";
        private static String DEFAULT_FILE_EXT= ".xml";

        private String TopicFolderName { get; set; }

        private String clientId;
        private String dataLocation;

        /// <summary>
        /// Constructor - the supplied location is where the data persistence files should be content
        /// </summary>
        /// <param name="dataLocation">
        /// File path for the top level data files
        /// </param>
        public WindowsFileTopicDAO(string clientID, String dataLocation)
        {
            this.clientId = clientID;
            this.dataLocation = dataLocation;
            TopicFolderName = DEFAULT_TOPIC_FOLDER;
            // CreateDirectory does nothing if the folder exists, so building a second DAO over the
            // same location leaves existing topic files in place.
            Directory.CreateDirectory(dataLocation + System.IO.Path.DirectorySeparatorChar + TopicFolderName);
        }

        /// <summary>
        /// The topic argument is ignored and callers pass null; every topic shares one folder, and
        /// the result ends with a separator so a file name can be appended directly.
        /// </summary>
        public String GetResourcePath(Topic topic)
        {
            return dataLocation + System.IO.Path.DirectorySeparatorChar + TopicFolderName + System.IO.Path.DirectorySeparatorChar;
        }

        public void Create(Topic element)
        {
            // The id goes straight into the file name, so an id holding path characters would
            // point outside the topics folder.
            String filePath = GetResourcePath(null) + element.Id + DEFAULT_FILE_EXT;
            // CreateNew below would also fail on an existing file, but this check raises the DAO's
            // own exception type instead of an IOException.
            if (File.Exists(filePath))
            {
                throw new DAOItemExistsException("Topic file already exists for " + element.Id);
            }

            // The type is checked before the file is opened, so a non-XML topic leaves no file
            // behind.
            if (element is XMLTopic)
            {
                // Create the file
                using (FileStream stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write))
                {
                    ((XMLTopic)element).SetMediaLocation(GetResourcePath(null));
                    ((XMLTopic)element).Write(stream);
                }
            }
            else
            {
                throw new DAOFatalException("Error Creating topic file as it was not in XML format");
            }

        }

        public Topic Read(String id)
        {
            String path = FindFile(id);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                XMLTopic topic = new XMLTopic();
                // Media location is set before parsing so the parsed topic resolves its media
                // against the topics folder.
                topic.SetMediaLocation(GetResourcePath(null));
                try
                {
                    topic.Parse(stream);
                } catch (Exception e) {
                    throw new DAOReadException("Error reading topic file " + path + ": " + e.Message);
                }
                return topic;
            }
        }

        public void Update(Topic element)
        {
            String path = FindFile(element.Id);
            // The topic is written to memory first, so the file is emptied only once the new
            // content is ready; a failed write or a non-XML topic keeps the stored one.
            MemoryStream stream = new MemoryStream();
            if (element is XMLTopic)
            {
                try
                {
                    ((XMLTopic)element).Write(stream);
                    File.WriteAllBytes(path, stream.ToArray());
                }
                catch (Exception e)
                {
                    throw new DAOFatalException("Error writing topic file " + path + ": " + e.Message);
                }
            }
            else
            {
                throw new DAOFatalException("Error updating topic file as it was not in XML format");
            }
        }

        public void Delete(Topic element)
        {
            String path = FindFile(element.Id);
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                throw new DAOFatalException("Could not delete file " + path, e);
            }
        }

        /// <summary>
        /// A file that fails to parse is logged and still added, so the list can hold partly filled
        /// topics and one bad file never stops the listing.
        /// </summary>
        public List<Topic> list()
        {
            List<Topic> topics = new List<Topic>();

            // Load all the files in the topics directory
            String[] files = Directory.GetFiles(GetResourcePath(null), "*" + DEFAULT_FILE_EXT, SearchOption.TopDirectoryOnly);
            foreach (String file in files)
            {
                // Unlike Read, no media location is set on listed topics.
                XMLTopic topic = new XMLTopic();
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        topic.Parse(stream);
                    }
                    catch (Exception e)
                    {
                        Logging.Instance.error("Error reading topic file " + file + ": " + e.Message);
                    }
                    topics.Add(topic);
                }
            }

            return topics;
        }

        public List<MediaElement> listResource(Topic element)
        {
                throw new Exception("Not implemented");
        }

        /// <summary>
        /// Checks where the metadata file is
        /// </summary>
        private String FindFile(String id)
        {
            // Check where the metadata file should be
            String metadataPath = GetResourcePath(null) + id + DEFAULT_FILE_EXT;
            // Missing files raise DAOReadException, so Update and Delete on an unknown id fail
            // with a read error rather than a write or delete error.
            if (!File.Exists(metadataPath))
            {
                throw new DAOReadException("Could not find XML file for topic " + id + " " + metadataPath);
            }

            return metadataPath;
        }

    }
}
