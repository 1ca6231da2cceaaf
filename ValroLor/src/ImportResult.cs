using System;
using System.Collections.Generic;

namespace ValroLor
{
    /// <summary>
    /// What InvoiceImport.Read (or a reviewed OCR read) got out of one file. Error is "" when the
    /// file was read; otherwise it holds the message to show and the lists stay empty.
    /// </summary>
    public sealed class ImportResult
    {
        public string Error = "";
        // The first lines of the document, above its table: the company that issued it.
        public string Seller = "";
        // One entry per line that carries a part reference: "#n", a tab, then the reference and
        // the rest of the line after another tab when the reference is certain.
        public List<string> Lines = new List<string>();
        // Every non-empty row with its cells joined by tabs (no tab, line break or control
        // character is left inside a cell).
        public List<string> CellLines = new List<string>();
        // The lines of text as the file gave them.
        public List<string> RawLines = new List<string>();
        public bool Protected, Truncated, Scanned, OcrReviewNeeded;
    }
}
