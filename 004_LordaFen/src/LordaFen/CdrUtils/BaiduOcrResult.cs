/*
 * Property bags for OCR output: CharInfo pairs one recognized character with its integer Location
 * box, and CharsLocationInfo holds word entries plus the image width and height.
 */
using System.Collections.Generic;

namespace LordaFen.CdrUtils
{
    public class CharInfo
    {
        public string @char { get; set; }
        public Location location { get; set; }
    }

    public class CharsLocationInfo
    {
        public List<WordInfo> chars { get; set; }
        public int image_width { get; set; }
        public int image_height { get; set; }
    }

    
    public class Location
    {
        public int top { get; set; }
        public int left { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

   

}
