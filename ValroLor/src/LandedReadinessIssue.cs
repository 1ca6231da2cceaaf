/*
 * One readiness finding made of four strings; ToString returns Message alone, so anything
 * displaying the object shows only that text.
 */
using System.Windows.Forms;

namespace ValroLor
{
    public sealed class LandedReadinessIssue
    {
        public string Group = "";
        public string Code = "";
        public string Message = "";
        public string Target = "";

        public override string ToString() { return Message; }
    }
}
