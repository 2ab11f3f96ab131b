/*
 * Holds a topic's sort grid as an ordered list of columns, each with an id, an item count and an
 * optional colour. Parse fills it from a layout element, Write emits it in the topic v1 namespace,
 * and NumStatements and ToArray read the item counts.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace QsortPCL.Data.Xml
{
    /// <summary>
    /// Represents the layout of a topic.
    /// </summary>
    public class XMLLayout : Layout
    {
        private const string TOPIC_V1_NS = "http://xml.example/schema/qsort-topic-v1";

        private List<Column> columns;

        public XMLLayout()
        {
				columns = new List<Column>();
		}

        /// <summary>
        /// Sums Items over all columns, so columns of 2, 3 and 2 items give 7, and an empty layout
        /// gives 0.
        /// </summary>
        public int NumStatements
        {
            get
            {
                int stmnts = 0;
                foreach (Column column in this.columns)
                {
                    stmnts += column.Items;
                }
                return stmnts;
            }
        }

        public List<Column> Columns
        {
            get { return columns; }
        }

        
        public void AddColumn(Column column)
        {
            this.columns.Add(column);
        }

        /// <summary>
        /// Gives one entry per column in list order: columns of 2, 3 and 2 items give [2, 3, 2].
        /// </summary>
        public int[] ToArray()
        {
            int[] layoutArray = new int[this.columns.Count];
            for (int i = 0; i < this.columns.Count; ++i)
            {
                layoutArray[i] = this.columns[i].Items;
            }
            return layoutArray;
        }

        public void Parse(XElement xml, string ns)
        {
            // The list is cleared first, so any namespace other than topic v1 leaves the layout
            // with no columns rather than keeping old ones.
            this.columns.Clear();
            if (ns == TOPIC_V1_NS)
            {
                ns = "{" + ns + "}";
                foreach (XElement xColumn in xml.Elements(ns + "column"))
                {
                    Column column = new Column();
                    column.Id = int.Parse(xColumn.Attribute("id").Value.Trim());
                    column.Items = int.Parse(xColumn.Attribute("items").Value.Trim());
                    if (xColumn.Attribute("colour") != null)
                    {
                        column.Colour = xColumn.Attribute("colour").Value.Trim();
                    }
                    this.columns.Add(column);
                }
            }
        }

        public XElement Write()
        {
            string ns = "{" + TOPIC_V1_NS + "}";
            XElement xLayout = new XElement(ns + "layout");
            foreach (Column column in this.columns)
            {
                // A null Colour adds a null child, which LINQ to XML skips, so the colour
                // attribute is simply left out.
                xLayout.Add(new XElement(ns + "column", new object[] {
                    new XAttribute("id", column.Id),
                    new XAttribute("items", column.Items),
                    column.Colour != null ? new XAttribute("colour", column.Colour) : null}));
            }

            return xLayout;
        }
    }
}
