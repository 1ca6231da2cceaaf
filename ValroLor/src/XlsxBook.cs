/*
 * Collects named sheets in order and, in Save, turns them into the parts of an .xlsx package that
 * it hands to Zip.Write. Add cleans any requested text into a legal tab name and makes it unique
 * within the book, so callers can pass whatever they like. Save numbers sheets by position: the
 * i-th sheet (0-based) becomes xl/worksheets/sheet{i+1}.xml with sheetId and relationship id
 * rId{i+1}. The content types, the workbook and its relationships must all agree on that
 * numbering. The styles part is one fixed string that every sheet's cells index into.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor
{
    // ═══════════════════════════════════════════════════════════════════════════════
    //  The workbook the XSheets are written into: it names the sheets, owns the one
    //  style table every XStyle points at, and packs it all as an .xlsx (Zip.Write).
    //  Xlsx.cs reads workbooks; this is the only place that writes one.
    // ═══════════════════════════════════════════════════════════════════════════════

    public sealed class XlsxBook
    {
        /// <summary>
        /// Kept in Add order, which is both the tab order and the part numbering Save uses; nothing
        /// here removes a sheet once it is added.
        /// </summary>
        private readonly List<XSheet> sheets = new List<XSheet>();
        // The sheet shown when the file opens (0-based).
        public int ActiveSheet;

        /// <summary>
        /// Returns the new sheet for the caller to fill. Its final name may differ from the one
        /// asked for, so read sheet.Name back if it matters.
        /// </summary>
        public XSheet Add(string name)
        {
            var sheet = new XSheet { Name = Unique(SheetName(name)) };
            sheets.Add(sheet);
            return sheet;
        }

        // Excel refuses a tab name that is empty, longer than 31 characters, holds : \ / ? * [ ]
        // or starts or ends with an apostrophe.
        private static string SheetName(string name)
        {
            var sb = new StringBuilder();
            // Each forbidden character and each control character below 32 becomes a space; a null
            // name counts as empty.
            foreach (char ch in name ?? "")
                sb.Append(":\\/?*[]".IndexOf(ch) >= 0 || ch < 32 ? ' ' : ch);
            // Spaces, then apostrophes, then spaces again are stripped from both ends, so "
            // 'Q1/Q2' " turns into "Q1 Q2".
            string s = sb.ToString().Trim().Trim('\'').Trim();
            // A longer name is cut at 31 characters, and any spaces the cut leaves at the end are
            // dropped.
            if (s.Length > 31) s = s.Substring(0, 31).TrimEnd();
            // A name with nothing left, such as null or "???", falls back to "Sheet".
            return s == "" ? "Sheet" : s;
        }

        // Two tabs may not share a name, whatever the case.
        private string Unique(string name)
        {
            string s = name;
            // Tries the name as given, then appends " (2)", " (3)" and so on until no existing tab
            // matches, ignoring case. With "Parts" and "Parts (2)" present, adding "parts" gives
            // "parts (3)". The base is shortened so that name and suffix together stay within 31
            // characters: a 31-character name becomes its first 27 characters plus " (2)".
            for (int n = 2; sheets.Any(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase)); n++)
            {
                string tail = " (" + n + ")";
                s = (name.Length + tail.Length > 31 ? name.Substring(0, 31 - tail.Length) : name) + tail;
            }
            return s;
        }

        /// <summary>
        /// Each call rebuilds every part from the current sheets, so changes made between calls
        /// show up in the next file.
        /// </summary>
        public byte[] Save()
        {
            // A workbook needs at least one sheet, so an empty book gets "Sheet1" added; that
            // sheet stays in the book after Save returns.
            if (sheets.Count == 0) Add("Sheet1");
            // An ActiveSheet outside 0..Count-1, such as -1 or 5 in a three-sheet book, falls back
            // to the first sheet; the field itself is left unchanged.
            int active = ActiveSheet >= 0 && ActiveSheet < sheets.Count ? ActiveSheet : 0;
            var parts = new List<KeyValuePair<string, byte[]>>();
            // Encodes each part as UTF-8 without a byte order mark, matching the encoding named in
            // the XML declaration; parts keep the order in which they are added.
            Action<string, string> part = (n, xml) => parts.Add(new KeyValuePair<string, byte[]>(n, new UTF8Encoding(false).GetBytes(xml)));
            const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";

            var types = new StringBuilder(head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
            // One content-type override per sheet, numbered from 1 in the same order the workbook
            // and its relationships use below.
            for (int i = 0; i < sheets.Count; i++)
                types.Append("<Override PartName=\"/xl/worksheets/sheet" + (i + 1) + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
            types.Append("</Types>");
            part("[Content_Types].xml", types.ToString());
            // The package's root relationship, which points a reader at xl/workbook.xml.
            part("_rels/.rels", head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");

            var wb = new StringBuilder(head + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
            // activeTab takes the 0-based index chosen above.
            wb.Append("<bookViews><workbookView activeTab=\"" + active + "\"/></bookViews><sheets>");
            // sheetId and r:id both use i+1, so the third sheet gets sheetId 3 and rId3, matching
            // sheet3.xml in the relationships part.
            for (int i = 0; i < sheets.Count; i++)
                wb.Append("<sheet name=\"" + XSheet.Esc(sheets[i].Name) + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>");
            wb.Append("</sheets>");
            // Print titles and the filter range are names local to their sheet.
            var names = new StringBuilder();
            for (int i = 0; i < sheets.Count; i++)
            {
                XSheet s = sheets[i];
                // Sheet prefix for the defined names: the name in single quotes, with inner
                // apostrophes doubled, followed by "!". A sheet named Q1's parts gives 'Q1''s
                // parts'!.
                string quoted = "'" + s.Name.Replace("'", "''") + "'!";
                // The filter range is named only when AutoFilter is on, at least one row is frozen
                // and LastRow is no smaller than FreezeRows. localSheetId is the 0-based position
                // i, not the 1-based sheetId.
                if (s.AutoFilter && s.FreezeRows > 0 && s.LastRow >= s.FreezeRows)
                    names.Append("<definedName name=\"_xlnm._FilterDatabase\" localSheetId=\"" + i + "\" hidden=\"1\">" +
                        XSheet.Esc(quoted + Absolute(s.FilterRef())) + "</definedName>");
                // Print titles repeat rows TitleRowsFrom to TitleRowsTo on every printed page;
                // rows 1 to 2 of a sheet named Parts give 'Parts'!$1:$2.
                if (s.TitleRowsFrom > 0 && s.TitleRowsTo >= s.TitleRowsFrom)
                    names.Append("<definedName name=\"_xlnm.Print_Titles\" localSheetId=\"" + i + "\">" +
                        XSheet.Esc(quoted + "$" + s.TitleRowsFrom + ":$" + s.TitleRowsTo) + "</definedName>");
            }
            // definedNames is written only when there is at least one name, and it follows sheets,
            // the position the workbook schema requires.
            if (names.Length > 0) wb.Append("<definedNames>").Append(names).Append("</definedNames>");
            wb.Append("</workbook>");
            part("xl/workbook.xml", wb.ToString());

            // Worksheet relationships take rId1..rIdN in sheet order. The styles relationship
            // takes the next id, so with three sheets it is rId4 and cannot collide with a sheet.
            var rels = new StringBuilder(head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
            for (int i = 0; i < sheets.Count; i++)
                rels.Append("<Relationship Id=\"rId" + (i + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>");
            rels.Append("<Relationship Id=\"rId" + (sheets.Count + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
            part("xl/_rels/workbook.xml.rels", rels.ToString());
            // The style sheet is the fixed Styles string. Fills 0 and 1 are the none and gray125
            // fills Excel expects first. numFmtId 3 and 4 are the built-in #,##0 and #,##0.00
            // formats, and 164 and 165 are the custom ones. Adding an XStyle means inserting its
            // xf at the matching position and raising the cellXfs count, which now matches its 25
            // entries.
            part("xl/styles.xml", head + Styles);
            // Each sheet writes its own XML and is told whether it is the active tab, so only one
            // sheet gets that flag.
            for (int i = 0; i < sheets.Count; i++) part("xl/worksheets/sheet" + (i + 1) + ".xml", sheets[i].Xml(i == active));

            using (var ms = new MemoryStream())
            {
                // The parts reach Zip.Write in the order they were added above, with the content
                // types first.
                Zip.Write(ms, parts);
                return ms.ToArray();
            }
        }

        // "A2:E40" -> "$A$2:$E$40", the form Excel keeps its names in.
        private static string Absolute(string range)
        {
            // Splits the range at its colons and rebuilds each end with a $ before its column
            // letters and another before its row digits, so the single cell B3 becomes $B$3.
            return string.Join(":", range.Split(':').Select(r =>
            {
                int k = 0;
                while (k < r.Length && char.IsLetter(r[k])) k++;
                return "$" + r.Substring(0, k) + "$" + r.Substring(k);
            }).ToArray());
        }

        // One cellXfs entry per XStyle, in the enum's order: a cell's s= attribute is its XStyle
        // number. Fonts: 0 plain, 1 bold, 2 bold 11, 3 bold 22, 4 bold 16, 5 red, 6 small grey
        // italic, 7 bold 12, 8 small. Fills: 2 header grey, 3 total grey. Border 1: thin box.
        private const string Styles =
            "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
            "<numFmts count=\"2\"><numFmt numFmtId=\"164\" formatCode=\"#,##0.0\"/><numFmt numFmtId=\"165\" formatCode=\"#,##0.000\"/></numFmts>" +
            "<fonts count=\"9\">" +
            "<font><sz val=\"10\"/><name val=\"Arial\"/><family val=\"2\"/></font>" +
            "<font><b/><sz val=\"10\"/><name val=\"Arial\"/><family val=\"2\"/></font>" +
            "<font><b/><sz val=\"11\"/><name val=\"Arial\"/><family val=\"2\"/></font>" +
            "<font><b/><sz val=\"22\"/><name val=\"Arial\"/><family val=\"2\"/></font>" +
            "<font><b/><sz val=\"16\"/><name val=\"Arial\"/><family val=\"2\"/></font>" +
            "<font><sz val=\"10\"/><color rgb=\"FFC00000\"/><name val=\"Arial\"/><family val=\"2\"/></font>" +
            "<font><i/><sz val=\"9\"/><color rgb=\"FF595959\"/><name val=\"Arial\"/><family val=\"2\"/></font>" +
            "<font><b/><sz val=\"12\"/><name val=\"Arial\"/><family val=\"2\"/></font>" +
            "<font><sz val=\"9\"/><name val=\"Arial\"/><family val=\"2\"/></font>" +
            "</fonts>" +
            "<fills count=\"4\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>" +
            "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFD9D9D9\"/><bgColor indexed=\"64\"/></patternFill></fill>" +
            "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFF2F2F2\"/><bgColor indexed=\"64\"/></patternFill></fill></fills>" +
            "<borders count=\"2\"><border><left/><right/><top/><bottom/><diagonal/></border>" +
            "<border><left style=\"thin\"><color rgb=\"FF808080\"/></left><right style=\"thin\"><color rgb=\"FF808080\"/></right>" +
            "<top style=\"thin\"><color rgb=\"FF808080\"/></top><bottom style=\"thin\"><color rgb=\"FF808080\"/></bottom><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
            "<cellXfs count=\"25\">" +
            /* Plain        */ "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
            /* Bold         */ "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            /* Bold11       */ "<xf numFmtId=\"0\" fontId=\"2\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            /* Title22      */ "<xf numFmtId=\"0\" fontId=\"3\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            /* Title22Right */ "<xf numFmtId=\"0\" fontId=\"3\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyAlignment=\"1\"><alignment horizontal=\"right\"/></xf>" +
            /* Title16      */ "<xf numFmtId=\"0\" fontId=\"4\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            /* Head         */ "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"2\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\" wrapText=\"1\"/></xf>" +
            /* Boxed        */ "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\"/></xf>" +
            /* Num0         */ "<xf numFmtId=\"3\" fontId=\"0\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\"/></xf>" +
            /* Num1         */ "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\"/></xf>" +
            /* Num2         */ "<xf numFmtId=\"4\" fontId=\"0\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\"/></xf>" +
            /* Num3         */ "<xf numFmtId=\"165\" fontId=\"0\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\"/></xf>" +
            /* TextRed      */ "<xf numFmtId=\"0\" fontId=\"5\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            /* TotalNum0    */ "<xf numFmtId=\"3\" fontId=\"1\" fillId=\"3\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>" +
            /* TotalNum1    */ "<xf numFmtId=\"164\" fontId=\"1\" fillId=\"3\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>" +
            /* TotalNum2    */ "<xf numFmtId=\"4\" fontId=\"1\" fillId=\"3\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>" +
            /* TotalNum3    */ "<xf numFmtId=\"165\" fontId=\"1\" fillId=\"3\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>" +
            /* TotalText    */ "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"3\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>" +
            /* Note         */ "<xf numFmtId=\"0\" fontId=\"6\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\" wrapText=\"1\"/></xf>" +
            /* Wrap         */ "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\" wrapText=\"1\"/></xf>" +
            /* HeadFit      */ "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"2\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\" shrinkToFit=\"1\"/></xf>" +
            /* Fit          */ "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyAlignment=\"1\"><alignment shrinkToFit=\"1\"/></xf>" +
            /* TextRedWrap  */ "<xf numFmtId=\"0\" fontId=\"5\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\" wrapText=\"1\"/></xf>" +
            /* Title        */ "<xf numFmtId=\"0\" fontId=\"7\" fillId=\"2\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\" wrapText=\"1\"/></xf>" +
            /* Small        */ "<xf numFmtId=\"0\" fontId=\"8\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\" wrapText=\"1\"/></xf>" +
            "</cellXfs>" +
            "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>" +
            "</styleSheet>";
    }
}
