/*
 * Groups an icon Uri, the icon's file name, a title and a colour string. The only constructor
 * takes all four, so each instance starts with every property supplied.
 */
using System;

namespace QsortPCL.Data
{
    public class RoughSortArea
    {
        public Uri Icon { get; set; }
        public string IconFile { get; set; }
        public string Title { get; set; }
        public string Colour { get; set; }

        public RoughSortArea(Uri icon, string iconFile, string title, string colour)
        {
            Icon = icon;
            IconFile = iconFile;
            Title = title;
            Colour = colour;
        }
    }
}
