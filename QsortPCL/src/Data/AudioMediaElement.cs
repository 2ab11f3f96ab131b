/*
 * MediaElement implementation holding alt text, a file name, an optional Uri, a Size and a
 * LastModified time. The two-argument constructor sets only Alt and File and leaves the rest at
 * their defaults.
 */
using System;

namespace QsortPCL.Data
{
    public class AudioMediaElement : MediaElement
    {
        public AudioMediaElement()
        {
        }

        public AudioMediaElement(string alt, string file)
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
