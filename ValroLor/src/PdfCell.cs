using System;

namespace ValroLor
{
    /// <summary>
    /// The words of a PdfRow that stand together, from X to X2 in points.
    /// </summary>
    public sealed class PdfCell
    {
        public double X, X2;
        public string Text = "";
    }
}
