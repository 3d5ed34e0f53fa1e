/*
 * Writes a report result to a file, either as a minimal one-sheet xlsx package or as CSV. ToXlsx
 * builds the sheet's rows into a string with XRow, which numbers rows through a shared counter and
 * picks one of the five cell styles from each value's type. It then writes the content types,
 * relationships, workbook, styles and sheet parts into a new zip. ToCsv writes only the header,
 * rows and totals through CRow, fitting every line to the number of columns.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// A report result as a file: a one-sheet Excel workbook (OpenXML written directly into the
    /// zip package) or a UTF-8 CSV. Both carry the columns, rows and totals as the screen shows them.
    /// </summary>
    public static class Exporter
    {
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Prepended to every part that Part writes.
        /// </summary>
        const string Head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";

        /// <summary>Title, subtitle, header, rows, totals and footer lines on one sheet; amounts and dates stay numbers.</summary>
        public static void ToXlsx(ReportResult r, string path)
        {
            StringBuilder sd = new StringBuilder();
            int n = 0;
            XRow(sd, ref n, r, new object[] { r.Title }, true);
            if (!string.IsNullOrEmpty(r.Subtitle)) XRow(sd, ref n, r, new object[] { r.Subtitle }, false);
            // Skipping a number leaves an empty row between the title block and the header. With a
            // subtitle, for example, the title is row 1, the subtitle row 2, the blank row 3 and
            // the header row 4.
            n++;
            XRow(sd, ref n, r, r.Columns.Select(c => (object)c.Header).ToArray(), true);
            foreach (object[] row in r.Rows) XRow(sd, ref n, r, row, false);
            if (r.Totals != null) XRow(sd, ref n, r, r.Totals, true);
            // A blank row separates the footer lines only when there are footer lines.
            if (r.FooterLines.Count > 0) n++;
            foreach (string f in r.FooterLines) XRow(sd, ref n, r, new object[] { f }, false);

            StringBuilder cols = new StringBuilder();
            for (int i = 0; i < r.Columns.Count; i++)
                cols.AppendFormat(CultureInfo.InvariantCulture, "<col min=\"{0}\" max=\"{0}\" width=\"{1:0.#}\" customWidth=\"1\"/>", i + 1, Math.Max(8f, 12f * r.Columns[i].Weight));

            // FileMode.Create replaces any existing file at the path.
            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                Part(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>");
                Part(zip, "_rels/.rels", "<Relationships xmlns=\"" + PkgRel + "\"><Relationship Id=\"rId1\" Type=\"" + Rel + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Part(zip, "xl/workbook.xml", "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + Rel + "\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Part(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + PkgRel + "\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + Rel + "/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
                    + "<Relationship Id=\"rId2\" Type=\"" + Rel + "/styles\" Target=\"styles.xml\"/></Relationships>");
                // Cell styles: 0 plain, 1 amount, 2 date, 3 bold, 4 bold amount.
                Part(zip, "xl/styles.xml", "<styleSheet xmlns=\"" + Main + "\"><numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"yyyy-mm-dd\"/></numFmts>"
                    + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                    + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                    + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                    + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"5\">"
                    + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                    + "<xf numFmtId=\"4\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
                    + "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
                    + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>"
                    + "<xf numFmtId=\"4\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\"/></cellXfs></styleSheet>");
                // The sheet opens right-to-left when the screen language is Arabic.
                Part(zip, "xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + Main + "\"><sheetViews><sheetView workbookViewId=\"0\""
                    + (L.Arabic ? " rightToLeft=\"1\"" : "") + "/></sheetViews>"
                    + (cols.Length > 0 ? "<cols>" + cols + "</cols>" : "") + "<sheetData>" + sd + "</sheetData></worksheet>");
            }
        }

        /// <summary>Header, rows and totals, comma separated, UTF-8 with a byte-order mark so Excel reads Arabic.</summary>
        public static void ToCsv(ReportResult r, string path)
        {
            StringBuilder sb = new StringBuilder();
            object[] heads = r.Columns.Select(c => (object)c.Header).ToArray();
            // The header count sets the width of every CSV line. The CSV holds no title, subtitle
            // or footer lines.
            CRow(sb, heads, heads.Length);
            foreach (object[] row in r.Rows) CRow(sb, row, heads.Length);
            if (r.Totals != null) CRow(sb, r.Totals, heads.Length);
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        static void Part(ZipArchive zip, string name, string xml)
        {
            // Parts are written as UTF-8 without a byte-order mark; only the CSV carries one.
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                w.Write(Head + xml);
        }

        /// <summary>
        /// Null and DBNull cells are left out, which leaves an empty cell in place. Dates become
        /// OLE serial numbers with the date style, which is never bold. Numbers get the amount
        /// style only when their column's kind is Money. Anything else becomes an escaped inline
        /// string.
        /// </summary>
        static void XRow(StringBuilder sb, ref int n, ReportResult r, object[] cells, bool bold)
        {
            n++;
            sb.Append("<row r=\"" + n + "\">");
            for (int i = 0; i < cells.Length; i++)
            {
                object v = cells[i];
                if (v == null || v is DBNull) continue;
                string at = " r=\"" + ColName(i) + n + "\"";
                // Indexes past the last column, for example in a wide totals row, are never
                // treated as money.
                bool money = i < r.Columns.Count && r.Columns[i].Kind == ColKind.Money;
                if (v is DateTime)
                    sb.Append("<c" + at + " s=\"2\"><v>" + ((DateTime)v).ToOADate().ToString(CultureInfo.InvariantCulture) + "</v></c>");
                else if (v is decimal || v is double || v is float || v is int || v is long || v is short)
                    sb.Append("<c" + at + " s=\"" + (bold ? (money ? 4 : 3) : (money ? 1 : 0)) + "\"><v>" + Convert.ToString(v, CultureInfo.InvariantCulture) + "</v></c>");
                else
                    sb.Append("<c" + at + " t=\"inlineStr\" s=\"" + (bold ? 3 : 0) + "\"><is><t xml:space=\"preserve\">"
                        + SecurityElement.Escape(Convert.ToString(v, CultureInfo.InvariantCulture)) + "</t></is></c>");
            }
            sb.Append("</row>");
        }

        // 0 → A, 25 → Z, 26 → AA.
        static string ColName(int i)
        {
            string s = "";
            // The index is shifted to count from 1 before converting. For index 26, i is 27: (27 -
            // 1) % 26 is 0, giving 'A'; then i becomes 1, giving another 'A', so the result is
            // "AA".
            for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s;
            return s;
        }

        static void CRow(StringBuilder sb, object[] cells, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (i > 0) sb.Append(',');
                // Cells missing from a short row become empty fields, and cells past the column
                // count are dropped.
                object v = i < cells.Length ? cells[i] : null;
                // Dates are written as yyyy-MM-dd, and other values use the invariant culture, so
                // decimals always use a dot.
                sb.Append(Csv.Esc(v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture)));
            }
            sb.Append("\r\n");
        }
    }
}
