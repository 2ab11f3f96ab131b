/*
 * Describes a read-only media item with alternative text, a Uri, a file string, a size and a
 * last-modified time.
 */
using System;

namespace QsortPCL.Data
{
    public interface MediaElement
    {
        String Alt
        {
            get;
        }
        Uri Uri
        {
            get;
        }
        String File
        {
            get;
        }
        long Size
        {
            get;
        }
        DateTime LastModified
        {
            get;
        }
    }
}
