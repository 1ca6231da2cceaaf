using System;
using System.Collections.Generic;

namespace ValroLor
{
    /// <summary>
    /// One line of text on a PDF page, as PdfText reads it. Page is 0-based; Y is the baseline in
    /// points from the bottom of the page and Size the text height. Words are the line's words
    /// left to right; Cells group them where a gap of a text height or more parts them, and Text
    /// is the cells joined by tabs.
    /// </summary>
    public sealed class PdfRow
    {
        public int Page;
        public double Y, Size;
        public string Text = "";
        public List<PdfWord> Words = new List<PdfWord>();
        public List<PdfCell> Cells = new List<PdfCell>();
    }
}
