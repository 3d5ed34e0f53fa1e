/*
 * Builds the audit report for a new company from 1 January of the current year through tomorrow,
 * writes it as an .xlsx workbook and as CSV, then reads each file back to check its header and
 * rows.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Pelralin.App;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    [Collection("Company")]
    public class ExporterTests
    {
        [Fact]
        public void Report_exports_as_a_workbook_and_csv_with_its_rows()
        {
            Session s = TestEnv.NewCompany();
            var p = new ReportParams { From = new DateTime(DateTime.Today.Year, 1, 1), To = DateTime.Today.AddDays(1) };
            ReportResult r = ReportDefs.Audit.Run(new ReportService(s), p);
            // The database is released before exporting, so both exports work from the finished
            // ReportResult alone.
            s.Db.Dispose();
            Assert.NotEmpty(r.Rows);
            string xlsx = Path.Combine(TestEnv.Root, "audit.xlsx"), csv = Path.Combine(TestEnv.Root, "audit.csv");
            Exporter.ToXlsx(r, xlsx);
            Exporter.ToCsv(r, csv);
            using (ZipArchive z = ZipFile.OpenRead(xlsx))
            {
                // Loading each package part as XML fails the test if any part is malformed;
                // GetEntry returns null for an absent part, which also fails.
                foreach (string part in new[] { "[Content_Types].xml", "_rels/.rels", "xl/workbook.xml", "xl/_rels/workbook.xml.rels" })
                    XDocument.Load(z.GetEntry(part).Open());
                XNamespace m = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                XDocument sheet = XDocument.Load(z.GetEntry("xl/worksheets/sheet1.xml").Open());
                string[] cells = sheet.Descendants(m + "c").Select(c => c.Value).ToArray();
                Assert.Contains(r.Columns[0].Header, cells);
                Assert.Contains(Convert.ToString(r.Rows[0][0]), cells);
                // There must be at least one row per data row plus one for the header: with 5 data
                // rows, 6 or more.
                Assert.True(sheet.Descendants(m + "row").Count() >= r.Rows.Count + 1);
            }
            string[] lines = File.ReadAllLines(csv);
            Assert.Contains(r.Columns[0].Header, lines[0]);
            Assert.True(lines.Length >= r.Rows.Count + 1);
        }
    }
}
