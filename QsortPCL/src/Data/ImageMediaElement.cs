/*
 * MediaElement implementation for images. RESTTopicDAO.listResource fills its File, Uri, Size and
 * LastModified. The two-argument constructor sets only Alt and File.
 */
using System;

namespace QsortPCL.Data
{
    public class ImageMediaElement : MediaElement
    {
        public ImageMediaElement()
        {
        }

        public ImageMediaElement(string alt, string file)
        {
            this.Alt = alt;
            this.File = file;
        }

        public string Alt { get; set; }
        public Uri Uri { get; set; }
        public string File { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
    }
}
