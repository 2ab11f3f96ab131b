/*
 * Maps a user to and from a user element in the qsort-result-v1 namespace, with each of the four
 * string properties matching an optional child element. Parse copies the trimmed text of whichever
 * children are present. Write emits only the properties that are not null, so unset fields stay
 * absent in both directions.
 */
using System;
using System.Xml.Linq;
using QsortPCL.Data;

namespace QsortPCL.Data.Xml
{
    public class XMLUser : User
    {
        public XMLUser() { }


        public string Id { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Orgainsiation { get; set; }


        public void Parse(XElement xml, string ns)
        {

            // Only v1 is read here; v2 and every other namespace throw, unlike the statement
            // parser, which ignores namespaces it does not know.
            if (ns == "http://xml.example/schema/qsort-result-v1")
            {
                string pre = "{" + ns + "}";
                // A child missing from the XML leaves the matching property unchanged rather than
                // clearing it.
                if (xml.Element(pre + "id") != null)
                {
                    Id = xml.Element(pre + "id").Value.Trim();
                }
                if (xml.Element(pre + "firstname") != null)
                {
                    Firstname = xml.Element(pre + "firstname").Value.Trim();
                }
                if (xml.Element(pre + "lastname") != null)
                {
                    Lastname = xml.Element(pre + "lastname").Value.Trim();
                }
                if (xml.Element(pre + "organisation") != null)
                {
                    Orgainsiation = xml.Element(pre + "organisation").Value.Trim();
                }
            }
            else if (ns == "http://xml.example/schema/qsort-result-v2")
            {
                throw new Exception("v2 not implemented");
            }
            else
            {
                throw new Exception("Unrecognised XML schema");
            }

        }

        public XElement Write()
        {
            string ns = "{http://xml.example/schema/qsort-result-v1}";
            XElement file = new XElement(ns + "user");

            // Null properties are skipped, so parsing this output restores the same non-null
            // values, trimmed.
            if (Id != null)
            {
                file.Add(new XElement(ns + "id", Id));
            }

            if (Firstname != null)
            {
                file.Add(new XElement(ns + "firstname", Firstname));
            }

            if (Lastname != null)
            {
                file.Add(new XElement(ns + "lastname", Lastname));
            }

            if (Orgainsiation != null)
            {
                file.Add(new XElement(ns + "organisation", Orgainsiation));
            }
            return file;
        }
    }

}
