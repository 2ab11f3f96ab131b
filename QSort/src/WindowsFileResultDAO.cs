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
    /// Implementation of a ResultDAO which writes files to disk.
    /// </summary>
    public class WindowsFileResultDAO : ResultDAO
    {
        /// <summary>
        /// Results share the file scheme of topics: one file per result, its id plus this
        /// extension, in this folder.
        /// </summary>
        private static String DEFAULT_RESULT_FOLDER = "results";
        private static String DEFAULT_FILE_EXT = ".xml";

        private String ResultFolderName { get; set; }

        private String clientId;
        private String dataLocation;

        /// <summary>
        /// Constructor - the supplied location is where the data persistence files should be content
        /// </summary>
        /// <param name="dataLocation">
        /// File path for the top level data files
        /// </param>
        public WindowsFileResultDAO(string clientID, String dataLocation)
        {
            this.clientId = clientID;
            this.dataLocation = dataLocation;
            ResultFolderName = DEFAULT_RESULT_FOLDER;
            // CreateDirectory does nothing if the folder exists, so existing result files survive
            // construction.
            Directory.CreateDirectory(dataLocation + System.IO.Path.DirectorySeparatorChar + ResultFolderName);
        }


        public String GetDataFolder()
        {
            return dataLocation + System.IO.Path.DirectorySeparatorChar + ResultFolderName + System.IO.Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// A result file that already exists is refused, unless force is set, when it is
        /// overwritten.
        /// </summary>
        public void Create(Result element, bool force)
        {
            // The id goes straight into the file name, so path characters in it would point
            // outside the results folder.
            String filePath = GetDataFolder() + element.Id + DEFAULT_FILE_EXT;
            if (!force && File.Exists(filePath))
            {
                throw new DAOItemExistsException("Result file already exists for " + element.Id);
            }

            // The type is checked before the file is opened, so a non-XML result leaves no file
            // behind.
            if (element is XMLResult)
            {
                // Create the file
                using (FileStream stream = new FileStream(filePath, force ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
                {
                    ((XMLResult)element).Write(stream);
                }
            }
            else
            {
                throw new DAOFatalException("Error Creating result file as it was not in XML format");
            }

        }

        public void Create(Result element)
        {
            Create(element, false);
        }

        public Result Read(String id)
        {
            String path = FindFile(id);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                XMLResult result = new XMLResult();
                try
                {
                    result.Parse(stream);
                }
                catch (Exception e)
                {
                    throw new DAOReadException("Error reading result file " + path + ": " + e.Message);
                }
                return result;
            }
        }

        public void Update(Result element)
        {
            // Id is turned into a string here because FindFile builds the file name from text.
            String path = FindFile(element.Id.ToString());
            // The result is written to memory first, so the file is emptied only once the new
            // content is ready; a failed write or a non-XML result keeps the stored one.
            MemoryStream stream = new MemoryStream();
            if (element is XMLResult)
            {
                try
                {
                    ((XMLResult)element).Write(stream);
                    File.WriteAllBytes(path, stream.ToArray());
                }
                catch (Exception e)
                {
                    throw new DAOFatalException("Error updating result file " + path + ": " + e.Message);
                }
            }
            else
            {
                throw new DAOFatalException("Error updating result file as it was not in XML format");
            }
        }

        public void Delete(Result element)
        {
            String path = FindFile(element.Id.ToString());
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
        /// Unparseable files are logged and still added, so callers can receive partly filled
        /// results and one bad file never stops the listing.
        /// </summary>
        public List<Result> list()
        {
            List<Result> results = new List<Result>();

            String[] files = Directory.GetFiles(GetDataFolder(), "*" + DEFAULT_FILE_EXT, SearchOption.TopDirectoryOnly);
            foreach (String file in files)
            {
                XMLResult result = new XMLResult();
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        result.Parse(stream);
                    }
                    catch (Exception e)
                    {
                        Logging.Instance.error("Error reading result file " + file + ": " + e.Message);
                    }
                    results.Add(result);
                }
            }

            return results;
        }

        /// <summary>
        /// Checks where the metadata file is
        /// </summary>
        private String FindFile(String id)
        {
            String filePath = GetDataFolder() + id + DEFAULT_FILE_EXT;
            // A missing file raises DAOReadException, which Update and Delete pass on unchanged.
            if (!File.Exists(filePath))
            {
                throw new DAOReadException("Could not find XML file for result " + id + " " + filePath);
            }
            
            return filePath;
        }
    }
}
