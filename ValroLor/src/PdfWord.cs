using System;

namespace ValroLor
{
    /// <summary>
    /// A word of a PdfRow: from X to X2 in points. Op1 and Op2 number the first and last
    /// text-showing operators that drew its letters, so a file that writes one letter per
    /// operator can be told apart. SpAfter: the file itself drew a space after the word. Clip is
    /// the clipping box the word was drawn in (x1, y1, x2, y2), or null when none is known.
    /// </summary>
    public sealed class PdfWord
    {
        public double X, X2;
        public int Op1, Op2;
        public string Text = "";
        public double[] Clip;
        public bool SpAfter;
    }
}
