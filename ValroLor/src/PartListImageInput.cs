/*
 * Sorts image file paths by extension for a part-list import and holds the results of reading text
 * from those images, line by line and per document. The extension checks return false instead of
 * throwing when a path is malformed. PartOcrDocument owns a CompanyInvoiceProposal and disposes it
 * along with itself.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace ValroLor
{
    internal static class PartListImageInput
    {
        internal const string Patterns = "*.png;*.jpg;*.jpeg;*.jfif;*.tif;*.tiff;*.bmp;*.gif";
        /// <summary>
        /// Filter uses the dialog "label|patterns" form; its patterns match Patterns and the
        /// Extensions array, so all three must be changed together.
        /// </summary>
        internal const string Filter = "Images (PNG, JPEG, TIFF, BMP, GIF)|*.png;*.jpg;*.jpeg;*.jfif;*.tif;*.tiff;*.bmp;*.gif";
        static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".jfif", ".tif", ".tiff", ".bmp", ".gif" };
        /// <summary>
        /// Matching ignores case, so "SCAN.JPG" is accepted, while a path without an extension
        /// gives "" and matches nothing.
        /// </summary>
        internal static bool IsSupportedFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                string ext = Path.GetExtension(path);
                foreach (string item in Extensions)
                    if (string.Equals(ext, item, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Picks out the tif, tiff, bmp and gif subset of the supported types, treating a null path
        /// as empty.
        /// </summary>
        internal static bool IsScannerPicture(string path)
        {
            string ext;
            try { ext = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant(); }
            catch (ArgumentException) { return false; }
            return ext == ".tif" || ext == ".tiff" || ext == ".bmp" || ext == ".gif";
        }
        /// <summary>
        /// These extensions are outside the supported list, so callers can tell them apart from
        /// other rejected files.
        /// </summary>
        internal static bool IsUnreadablePicture(string path)
        {
            string ext;
            try { ext = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant(); }
            catch (ArgumentException) { return false; }
            return ext == ".webp" || ext == ".heic" || ext == ".heif" || ext == ".avif";
        }
    }

    public sealed class PartOcrLine
    {
        public int Page { get; private set; }
        public int Number { get; private set; }
        public string OriginalText { get; private set; }
        /// <summary>
        /// Page counts from zero, so page 0 shows as 1.
        /// </summary>
        public int PageDisplay { get { return Page + 1; } }
        public bool Included { get; set; }
        public string Reference { get; set; }
        public string Quantity { get; set; }
        public string Warning { get; set; }
        public string Brand { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The editable text fields start as "" rather than null, and Included starts false.
        /// </summary>
        public PartOcrLine(int page, int number, string text)
        {
            Page = page;
            Number = number;
            OriginalText = text;
            Reference = "";
            Quantity = "";
            Warning = "";
            Brand = "";
            Description = "";
        }
    }

    public sealed class PartOcrDocument : IDisposable
    {
        public readonly List<PartOcrLine> Lines = new List<PartOcrLine>();
        public readonly List<string> Warnings = new List<string>();
        public ImportResult Original = new ImportResult();
        public CompanyInvoiceProposal Source = new CompanyInvoiceProposal();
        public bool NeedsReview;
        /// <summary>
        /// Only Source is released; Original and the lists are left as they are.
        /// </summary>
        public void Dispose() { Source.Dispose(); }
    }
}
