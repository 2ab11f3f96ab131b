/*
 * MediaElement implementation for video, with the same five properties as the image and audio
 * types. The two-argument constructor sets only Alt and File.
 */
using System;

namespace QsortPCL.Data
{
    public class VideoMediaElement : MediaElement
    {
        public VideoMediaElement()
        {
        }

        public VideoMediaElement(string alt, string file)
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
