using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ValroLor
{
    /// <summary>
    /// The PARTSTATE, XREFS and WHEREUSED sections of a catalogue pack, kept per part and shown as
    /// one detail section that the finder pages through. Every row is tab separated and starts with
    /// the part's row index in PARTS:
    ///   PARTSTATE  part, state, [note, src, page]
    ///   XREFS      part, brand, number, [relation, src, page]
    ///   WHEREUSED  part, model, [assembly, qty, src, page]
    /// src is a row of SRC; an empty or unknown src prints no source.
    /// </summary>
    internal sealed class TrialVaultDetails
    {
        internal const int PageRows = 40;
        private const int State = 0, Xref = 1, Used = 2;
        private static readonly int[] MinimumColumns = { 2, 3, 2 };
        private readonly Dictionary<int, List<string[]>>[] rows = {
            new Dictionary<int, List<string[]>>(), new Dictionary<int, List<string[]>>(), new Dictionary<int, List<string[]>>() };

        internal sealed class Cursor
        {
            internal readonly int Part, Kind, Row;
            internal readonly bool HasMore;
            internal Cursor(int part, int kind, int row, bool hasMore) { Part = part; Kind = kind; Row = row; HasMore = hasMore; }
        }

        internal static string Heading
        {
            get { return TrialCatalogue.Words("CATALOGUE DETAILS", "DÉTAILS DU CATALOGUE", "DETALLES DEL CATÁLOGO", "KATALOGDETAILS", "目录详情", "DETALHES DO CATÁLOGO", "تفاصيل الكتالوج"); }
        }

        /// <summary>
        /// Reads exactly n lines of one section. Rows that are too short or whose part index is not
        /// a plain number are skipped, as the CPL readers skip theirs; a section that ends early
        /// is damage.
        /// </summary>
        internal void ReadSection(string section, int n, TextReader text, Data data, Func<string, string> intern)
        {
            int kind = section == "PARTSTATE" ? State : section == "XREFS" ? Xref : Used;
            for (int i = 0; i < n; i++)
            {
                string line = text.ReadLine();
                if (line == null) throw new InvalidDataException("The " + section + " section is incomplete.");
                string[] t = line.Split('\t');
                int part;
                if (t.Length < MinimumColumns[kind] || !int.TryParse(t[0], NumberStyles.None, CultureInfo.InvariantCulture, out part)) continue;
                for (int k = 1; k < t.Length; k++) t[k] = intern(t[k]);
                List<string[]> list;
                if (!rows[kind].TryGetValue(part, out list)) { list = new List<string[]>(); rows[kind][part] = list; }
                list.Add(t);
            }
        }

        private int Count(int kind, int part)
        {
            List<string[]> list;
            return rows[kind].TryGetValue(part, out list) ? list.Count : 0;
        }

        /// <summary>
        /// The cursor of a part's first page: state rows come first, then cross references, then
        /// where-used rows.
        /// </summary>
        internal Cursor Start(int part)
        {
            return Next(part, State, 0);
        }

        private Cursor Next(int part, int kind, int row)
        {
            // Skips past the end of a kind, so a cursor always points at a row or at the end.
            while (kind <= Used && row >= Count(kind, part)) { kind++; row = 0; }
            return new Cursor(part, kind, row, kind <= Used);
        }

        /// <summary>
        /// Writes one page from the cursor and returns the cursor of the page after it.
        /// </summary>
        internal Cursor Page(StringBuilder sb, Data data, int part, Cursor at)
        {
            return Write(sb, data, at != null && at.Part == part ? at : Start(part), PageRows);
        }

        /// <summary>
        /// Adds the section to a part's detail text. A pack opened from the trial vault shows only
        /// the first page here, and the finder pages the rest; any other pack lists every row.
        /// </summary>
        internal void Append(StringBuilder sb, Data data, int part)
        {
            Cursor start = Start(part);
            if (!start.HasMore) return;
            sb.AppendLine();
            sb.AppendLine(Heading);
            Cursor next = Write(sb, data, start, data.VaultScope == null ? int.MaxValue : PageRows);
            if (next.HasMore)
            {
                int left = Count(next.Kind, part) - next.Row;
                for (int kind = next.Kind + 1; kind <= Used; kind++) left += Count(kind, part);
                sb.AppendLine("   … +" + left.ToString(CultureInfo.InvariantCulture));
            }
        }

        private Cursor Write(StringBuilder sb, Data data, Cursor at, int limit)
        {
            int kind = at.Kind, row = at.Row, written = 0;
            while (kind <= Used && written < limit)
            {
                List<string[]> list;
                if (!rows[kind].TryGetValue(at.Part, out list) || row >= list.Count) { kind++; row = 0; continue; }
                // Each kind gets its label at the top of every page it appears on, so a later page
                // still says what its rows are.
                if (written == 0 || row == 0) sb.AppendLine("  " + Label(kind));
                for (; row < list.Count && written < limit; row++, written++) sb.AppendLine("     " + Line(data, kind, list[row]));
            }
            return Next(at.Part, kind, row);
        }

        private static string Label(int kind)
        {
            if (kind == State) return TrialCatalogue.Words("Part state", "État de la pièce", "Estado de la pieza", "Teilestatus", "零件状态", "Estado da peça", "حالة القطعة");
            if (kind == Xref) return TrialCatalogue.Words("Cross references", "Références croisées", "Referencias cruzadas", "Querverweise", "交叉参考", "Referências cruzadas", "مراجع مقابلة");
            return TrialCatalogue.Words("Where used", "Utilisation", "Dónde se usa", "Verwendung", "使用位置", "Onde é usada", "أماكن الاستخدام");
        }

        private static string Cell(string[] t, int index) { return index < t.Length ? t[index].Trim() : ""; }

        private static string Line(Data data, int kind, string[] t)
        {
            string text;
            int source;
            if (kind == State)
            {
                text = Cell(t, 1) + (Cell(t, 2) != "" ? " · " + Cell(t, 2) : ""); source = 3;
            }
            else if (kind == Xref)
            {
                text = Cell(t, 1) + " " + Cell(t, 2) + (Cell(t, 3) != "" ? "  · " + Cell(t, 3) : ""); source = 4;
            }
            else
            {
                text = Cell(t, 1) + (Cell(t, 2) != "" ? " · " + Cell(t, 2) : "") + (Cell(t, 3) != "" ? "  × " + Cell(t, 3) : ""); source = 4;
            }
            return text + Source(data, Cell(t, source), Cell(t, source + 1));
        }

        private static string Source(Data data, string src, string page)
        {
            int index;
            if (!int.TryParse(src, NumberStyles.None, CultureInfo.InvariantCulture, out index) || data.SrcPublisher == null || index >= data.SrcPublisher.Length) return "";
            return "   (" + data.SrcPublisher[index] + (page != "" ? ", p. " + page : "") + ")";
        }
    }
}
