/*
 * Declares a statement with a settable integer id, text and unsigned text size, plus video, audio
 * and image media elements that may each be left unset.
 */
using System;

namespace QsortPCL.Data
{
    public interface Statement
    {
        int Id
        {
            get;
            set;
        }
        String Text
        {
            get;
            set;
        }
        UInt32 TextSize
        {
            get;
            set;
        }

        MediaElement Video
        {
            get;
            set;
        }
        MediaElement Audio
        {
            get;
            set;
        }
        MediaElement Image
        {
            get;
            set;
        }
    }
}
