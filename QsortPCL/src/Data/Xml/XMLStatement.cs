/*
 * Converts a statement to and from an XML element in the qsort-topic-v1 namespace. Write emits the
 * id attribute and the text, adds textSize only when it is nonzero, and adds a media element only
 * when at least one of video, audio or image is set, each with alt and uri children. Parse reads
 * the same shape back and turns each uri into a Uri through ParseUri, which falls back to a file
 * Uri under the media location. For that reason SetMediaLocation should be called before Parse
 * whenever relative uris are expected.
 */
using QsortPCL.Data;
using System;
using System.Net.Http;
using System.Xml.Linq;

namespace QsortPCL.Data.Xml
{
    public class XMLStatement : Statement
    {
        public XMLStatement() { }

        public int Id { get; set; }
        public string Text { set; get; }
        public uint TextSize { get; set; }
        public MediaElement Video { get; set; }
        public MediaElement Audio { get; set; }
        public MediaElement Image { get; set; }

        /// <summary>
        /// Prefix that ParseUri puts in front of relative media uris. It stays null until
        /// SetMediaLocation is called, and then the concatenation uses only the uri text.
        /// </summary>
        string mediaLocation;
        public void SetMediaLocation(string path) { mediaLocation = path; }
        public XElement Write()
        {
            string ns = "{http://xml.example/schema/qsort-topic-v1}";
            XElement statementXElement = new XElement(ns + "statement",
                new XAttribute("id", Id),
                new XElement(ns + "text", Text));


            // A zero size counts as unset and is left out. Parse leaves TextSize at zero when the
            // element is absent, so a round trip keeps the value.
            if (TextSize != 0)
            {
                statementXElement.Add(new XElement(ns + "textSize", TextSize));
            }


            if (Video != null || Audio != null || Image != null)
            {
                XElement mediaXElement = new XElement(ns + "media");
                if (Video != null)
                {
                    XElement videoXElement = new XElement(ns + "video");
                    videoXElement.Add(new XElement(ns + "alt", Video.Alt));
                    // The uri element carries File rather than Uri, so the raw text that was read
                    // is written back unchanged instead of its resolved absolute form.
                    videoXElement.Add(new XElement(ns + "uri", Video.File));
                    mediaXElement.Add(videoXElement);
                }
                if (Audio != null)
                {
                    XElement audioXElement = new XElement(ns + "audio");
                    audioXElement.Add(new XElement(ns + "alt", Audio.Alt));
                    audioXElement.Add(new XElement(ns + "uri", Audio.File));
                    mediaXElement.Add(audioXElement);
                }
                if (Image != null)
                {
                    XElement imageXElement = new XElement(ns + "image");
                    imageXElement.Add(new XElement(ns + "alt", Image.Alt));
                    imageXElement.Add(new XElement(ns + "uri", Image.File));
                    mediaXElement.Add(imageXElement);
                }
                statementXElement.Add(mediaXElement);
            }
            return statementXElement;
        }


        public void Parse(XElement xml, string ns)
        {
            // Any other namespace is ignored without an error, and every property keeps its
            // current value.
            if (ns == "http://xml.example/schema/qsort-topic-v1")
            {
                string pre = "{" + ns + "}";

                // The id attribute, the text element and the uri of each media item present are
                // required; if one is missing, the access on null throws a NullReferenceException,
                // and a non-numeric id or textSize makes Parse throw.
                Id = Int32.Parse(xml.Attribute("id").Value.Trim());
                Text = xml.Element(pre + "text").Value.Trim();
                XElement textSize = xml.Element(pre + "textSize");
                if (textSize != null) { TextSize = UInt32.Parse(textSize.Value.Trim()); }

                XElement mediaXElement = xml.Element(pre + "media");
                if (mediaXElement != null)
                {

                    XElement imageXElement = mediaXElement.Element(pre + "image");
                    if (imageXElement != null)
                    {
                        ImageMediaElement image = new ImageMediaElement();
                        XElement alt = imageXElement.Element(pre + "alt");
                        // The alt element is optional, and Alt stays unset when it is absent.
                        if (alt != null) { image.Alt = alt.Value.Trim(); }
                        // Uri holds the resolved value, while File keeps the trimmed raw text that
                        // Write emits.
                        image.Uri = ParseUri(imageXElement.Element(pre + "uri").Value.Trim());
                        image.File = imageXElement.Element(pre + "uri").Value.Trim();

                        Image = image;
                    }
                    XElement audioXElement = mediaXElement.Element(pre + "audio");
                    if (audioXElement != null)
                    {
                        AudioMediaElement audio = new AudioMediaElement();
                        XElement alt = audioXElement.Element(pre + "alt");
                        if (alt != null) { audio.Alt = alt.Value.Trim(); }
                        audio.Uri = ParseUri(audioXElement.Element(pre + "uri").Value.Trim());
                        audio.File = audioXElement.Element(pre + "uri").Value.Trim();
                        Audio = audio;
                    }
                    XElement videoXElement = mediaXElement.Element(pre + "video");
                    if (videoXElement != null)
                    {
                        ImageMediaElement video = new ImageMediaElement();
                        XElement alt = videoXElement.Element(pre + "alt");
                        if (alt != null) { video.Alt = alt.Value.Trim(); }
                        video.Uri = ParseUri(videoXElement.Element(pre + "uri").Value.Trim());
                        video.File = videoXElement.Element(pre + "uri").Value.Trim();
                        Video = video;
                    }
                }
            }
        }

        /**
         * Converts a string to a @Uri.  If the uri is not absolute, then it is made 
         * relative to the media location
         */
        private Uri ParseUri(string sUri)
        {
            Uri uri = null;
            Exception exception = null;
            try
            {
                uri = new Uri(sUri);
            }
            catch (Exception exp)
            {
                exception = exp;
            }
            if (exception != null)
            {
                // If the URI cannot be absolute, pain for Android
                try
                {
                    uri = new Uri(new Uri("file://"), mediaLocation + sUri);
                }
                catch (Exception)
                { // if it still doesn't work spit the dummy
                    throw exception;
                }
            }
            return uri;
        }
    }
}
