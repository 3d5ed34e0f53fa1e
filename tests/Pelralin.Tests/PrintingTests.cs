/*
 * Checks the printing paths on one demo trading company shared by all tests in the class through
 * the PrintCompany fixture. Most tests build a PrintDocument and run it through a
 * PreviewPrintController, so pages become images instead of printer output. They then inspect
 * those images, decoding barcodes with ZXing, or the display list that the template engine laid
 * out. Use assigns a gallery template to the whole company, and those assignments persist for
 * later tests on the same fixture, which the report test allows for.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.App;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;
using Xunit;
using ZXing;

namespace Pelralin.Tests
{
    /// <summary>A trading demo company (posted sales invoices, items with barcodes) opened once as its admin.</summary>
    public sealed class PrintCompany : IDisposable
    {
        public readonly Session S;
        public readonly Document Invoice, CashInvoice;

        /// <summary>
        /// Created once for the test class: licenses a freshly tagged company, fills it with demo
        /// data and logs in as admin; Invoice is the posted sales invoice with the lowest id and
        /// CashInvoice the one with the highest.
        /// </summary>
        public PrintCompany()
        {
            string root = TestEnv.Root;
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            string name = "طباعة " + tag;
            TestEnv.LicenseFor(name, "300000000000003");
            var req = new NewCompanyRequest
            {
                Code = "P" + tag, NameAr = name, VatNo = "300000000000003", City = "الرياض", District = "العليا",
                Street = "طريق الملك فهد", BuildingNo = "1234", PostalCode = "12211", AdminPassword = "secret123"
            };
            var db = CompanyService.OpenCompany(DemoData.CreateWith(AppPaths.CompaniesDir, req, true, null));
            S = new UserService(db).Login("admin", "secret123", CompanyService.Load(db));
            Invoice = new DocumentService(S).Get(db.ScalarInt("SELECT MIN(Id) FROM Documents WHERE DocType='SI' AND Status='P'"));
            CashInvoice = new DocumentService(S).Get(db.ScalarInt("SELECT MAX(Id) FROM Documents WHERE DocType='SI' AND Status='P'"));
        }

        public int Use(string galleryKey)
        {
            // Copies the gallery template under a name with a random suffix, measured with
            // DocPrint.Measurer, makes it the company-wide template, and returns its id.
            int id = TemplateStore.CreateFromGallery(S, galleryKey, galleryKey + " " + Guid.NewGuid().ToString("N").Substring(0, 4), DocPrint.Measurer);
            TemplateStore.UseFor(S, id, TemplateStore.ScopeCompany);
            return id;
        }

        public void Dispose() { S.Db.Dispose(); }
    }

    /// <summary>Every print path, rendered through the preview controller, checked on what it drew.</summary>
    [Collection("Company")]
    public class PrintingTests : IClassFixture<PrintCompany>
    {
        readonly PrintCompany _c;

        /// <summary>
        /// xUnit builds a new instance per test, so test mode and the shared session are set before
        /// each one.
        /// </summary>
        public PrintingTests(PrintCompany c)
        {
            _c = c;
            Ui.TestMode = true;
            AppState.Session = c.S;
        }

        static string Texts(DisplayList dl)
        {
            // Collects only text items, one per line, in display-list order.
            return string.Join("\n", dl.All.Where(i => i.Kind == DlKind.Text).Select(i => i.Text).ToArray());
        }

        static PreviewPageInfo[] Render(PrintDocument doc)
        {
            // The preview controller captures each page as an image; GetPreviewPageInfo returns
            // one entry per printed page.
            var pc = new PreviewPrintController();
            doc.PrintController = pc;
            doc.Print();
            return pc.GetPreviewPageInfo();
        }

        /// <summary>Replays every page with the program's painter, as TemplateJob.DryRun does.</summary>
        static void Paint(DisplayList dl)
        {
            // The 8×8 target is never inspected: the check is only that painting every page does
            // not throw.
            using (var bmp = new Bitmap(8, 8))
            using (var g = Graphics.FromImage(bmp))
            using (var p = new DisplayListPainter(null))
                foreach (DlPage page in dl.Pages) p.Paint(g, page);
        }

        static Result Read(Image drawn, BarcodeFormat format)
        {
            // Redraws the page image onto an opaque white bitmap of the same size before decoding;
            // Decode returns null when it finds no code of the given format.
            using (var bmp = new Bitmap(drawn.Width, drawn.Height))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.DrawImage(drawn, 0, 0, bmp.Width, bmp.Height);
                return new BarcodeReader { Options = { TryHarder = true, PossibleFormats = new[] { format } } }.Decode(bmp);
            }
        }

        [Fact]
        public void Posted_invoice_prints_through_its_template_and_on_the_80mm_roll()
        {
            _c.Use("G-A4-01");
            _c.Use("G-T80-01");
            // The dialog hook answers PDF, so PrintDirect prints there without a dialog and
            // records it as the last printer.
            Printing.TestDialogChoice = () => "PDF";
            var a4 = (TemplatePrintDocument)DocPrint.Create(_c.Invoice, false);
            Assert.True(Printing.PrintDirect(a4, null, false));
            Assert.Equal("PDF", Printing.LastDirectPrinter);
            Assert.Null(a4.FallbackReason);
            string text = Texts(a4.Layout);
            Assert.Contains("آلة حاسبة", text);
            // The item name, the 270.25 total and the amount in words must all appear among the
            // laid-out texts.
            Assert.Contains("270.25", text);
            Assert.Contains("مئتان وسبعون ريالاً", text);
            Assert.NotEmpty(a4.Layout.All.Single(i => i.Kind == DlKind.Qr).Payload);
            // Exactly one print event with engine v2 is logged for this invoice.
            Assert.Equal(1, _c.S.Db.ScalarInt("SELECT COUNT(*) FROM PrintEvents WHERE DocumentId=? AND Engine=?", _c.Invoice.Id, "v2"));

            var roll = (TemplatePrintDocument)DocPrint.Create(_c.Invoice, true, null, true);
            Assert.Single(Render(roll));
            Assert.True(roll.Layout.Roll);
            // PaperSize widths are in hundredths of an inch: 80 mm / 25.4 ≈ 3.15 in, so 315.
            Assert.Equal(315, roll.DefaultPageSettings.PaperSize.Width);
            Assert.Contains("270.25", Texts(roll.Layout));
        }

        [Fact]
        public void Classic_document_printout_and_receipt_slip_draw_their_pages()
        {
            PreviewPageInfo[] a4 = Render(new DocumentPrinter(_c.CashInvoice, false));
            Assert.Single(a4);
            // The classic A4 page must carry a QR code that decodes from the rendered image.
            Assert.NotNull(Read(a4[0].Image, BarcodeFormat.QR_CODE));
            PreviewPageInfo[] roll = Render(new DocumentPrinter(_c.CashInvoice, true));
            Assert.Equal(315, roll[0].PhysicalSize.Width);

            // A slip with a heading line, a rule and a total; PrintTo records it as
            // SlipPrinter.Last, and its page has the 80 mm roll width.
            var slip = new SlipPrinter("slip").Add("فاتورة 1", null, true, true, true).Rule().Add("الإجمالي", "270.25", true);
            SlipPrinter.PrintTo(slip, "PDF");
            Assert.Same(slip, SlipPrinter.Last);
            Assert.Equal(315, Render(slip).Single().PhysicalSize.Width);
        }

        [Fact]
        public void Report_prints_in_its_frame_and_as_the_classic_grid_without_one()
        {
            ReportResult view = new ReportService(_c.S).TrialBalance(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today, 9, false);
            // The classic grid is expected only while no ReportFrame template is assigned, because
            // assignments persist in the shared company; after Use, the same call must return a
            // frame document with no fallback.
            if (TemplateStore.Assignments(_c.S.Db).All(a => a.Family != "ReportFrame"))
                Assert.IsType<TablePrinter>(ReportPrint.Create(view, "trial"));
            _c.Use("G-R-01");
            var doc = Assert.IsType<ReportFrameDocument>(ReportPrint.Create(view, "trial"));
            Assert.Null(ReportPrint.LastFallback);
            Assert.NotEmpty(Render(doc));
            Assert.Null(doc.FallbackReason);
            string text = Texts(doc.Layout);
            Assert.Contains(view.Title, text);
            Assert.Contains(Convert.ToString(view.Rows[0][1]), text);

            // Footer lines that fit an empty page but not below a later page's headings end on a page of their own.
            int plain = Render(new TablePrinter(view)).Length;
            for (int k = 1; k <= 60; k++)
            {
                view.FooterLines.Clear();
                view.FooterLines.AddRange(Enumerable.Repeat("—", k));
                var grid = new TablePrinter(view);
                int pages = 0;
                // Cancels once pages pass plain + 5 so a runaway layout stops; the assertion
                // allows at most plain + 2, for example 3 pages when the plain report has 1.
                grid.PrintPage += (s, e) => { if (++pages > plain + 5) e.Cancel = true; };
                Render(grid);
                Assert.True(pages <= plain + 2, k + " footer lines, " + pages + " pages");
            }
        }

        [Fact]
        public void Barcode_labels_print_one_page_each_with_a_readable_code()
        {
            LabelTemplate t = LabelService.Default(_c.S.Db);
            var data = LabelService.Resolve(_c.S, LabelService.FromDocument(_c.S, _c.Invoice.Id), t);
            var lp = new LabelPrinter(t, data);
            PreviewPageInfo[] pages = Render(lp);
            // The invoice yields three labels; the preview page count matches the printer's
            // PageCount, and no label reports a problem.
            Assert.Equal(3, lp.LabelCount);
            Assert.Equal(lp.PageCount, pages.Length);
            Assert.Empty(lp.Problems);
            // The sheet list must include the A4 3×8 sheet under the localised sheet prefix.
            Assert.Contains(L.T("lbl.tplSheet") + " A4 3×8 (70×37)", LabelService.Names(_c.S.Db));
            // The label's bars as the printer lays and draws them, on a 100-dpi grid (one unit a dot).
            using (var bmp = new Bitmap(400, 200))
            using (var g = Graphics.FromImage(bmp))
            {
                bmp.SetResolution(100, 100);
                g.Clear(Color.White);
                // Measures one label in a 400×200 area at scale 100 and draws its bars where the
                // layout placed them; the decoded CODE_128 text must equal the label's barcode.
                LabelPrinter.Layout l = lp.Measure(g, new RectangleF(0, 0, 400, 200), data.Single(), 100f);
                Codes.DrawBars(g, l.Barcode, l.Bars.X, l.Bars.Width, l.Bars.Y, l.Bars.Height);
                Assert.Equal(data.Single().Barcode, Read(bmp, BarcodeFormat.CODE_128).Text);
            }
        }

        [Fact]
        public void Carton_and_piece_labels_carry_each_unit_own_price()
        {
            var units = new MasterService(_c.S).Units();
            int piece = units[0].Id, carton = units[1].Id;
            int id = new ItemService(_c.S).Save(new Item { Code = "L" + Guid.NewGuid().ToString("N").Substring(0, 6), NameAr = "علبة", BaseUnitId = piece, ItemType = "S", VatRate = 15, SalePrice = 9.5m,
                Units = { new ItemUnit { UnitId = piece, Factor = 1, IsBase = true, SalePrice = 9.5m },
                          new ItemUnit { UnitId = carton, Factor = 12, SalePrice = 110.40m } } });
            LabelTemplate t = LabelService.Default(_c.S.Db);
            // With prices excluding VAT, each label carries its unit's stored price: 110.40 for
            // the carton of 12, not 12 × 9.5 = 114; results follow request order.
            t.PriceIncludesVat = false;
            var data = LabelService.Resolve(_c.S, new[] { new LabelRequest { ItemId = id, UnitId = carton }, new LabelRequest { ItemId = id, UnitId = piece } }, t);
            Assert.Equal(new[] { 110.40m, 9.5m }, data.Select(x => x.Price));
        }

        [Fact]
        public void Gallery_and_designer_previews_lay_out_and_paint_sample_pages()
        {
            using (var gallery = new PrintGalleryForm())
            {
                gallery.Show();
                gallery.SelectKey("G-A4-02");
                // Finds the preview control by its name; its document's layout must carry a QR
                // payload.
                var doc = (DisplayListDocument)((PrintPreviewControl)gallery.Controls.Find("preview", true)[0]).Document;
                Assert.NotEmpty(doc.Layout.All.Single(i => i.Kind == DlKind.Qr).Payload);
                Paint(doc.Layout);
                // Sending the sample document to a real print controller must fail with a
                // BusinessException.
                Assert.Throws<BusinessException>(delegate { doc.PrintController = new StandardPrintController(); doc.Print(); });
            }
            using (var designer = new DesignerForm(_c.Use("G-A4-03")))
            {
                // The designer surface for a new copy of G-A4-03 must hold text items and paint
                // without error.
                Assert.Contains(DlKind.Text, designer.Surface.Layout.All.Select(i => i.Kind));
                Paint(designer.Surface.Layout);
            }
        }

        [Fact]
        public void Missing_font_stops_the_template_job_with_its_name_and_pdf_needs_windows_printer()
        {
            Tpl t = PrintGallery.Get("G-A4-01").Build();
            t.FontFamily = "No Such Font";
            PrintData data = PrintData.For(_c.S.Db, _c.Invoice, FiscalPrintFacts.For(_c.S.Db, _c.Invoice, null, true), null, true, t.Family);
            // Laying out a template whose font is not installed throws, with the font named in the
            // message.
            var ex = Assert.Throws<InvalidOperationException>(delegate { new TemplateJob(t, data).Lay(null); });
            Assert.Equal("font missing: No Such Font", ex.Message);

            // Checked only when no PDF printer is present: ToPdf then fails with the localised
            // no-printer message.
            if (!Printing.PdfAvailable())
                Assert.Equal(L.T("msg.noPdfPrinter"), Assert.Throws<BusinessException>(delegate
                { Printing.ToPdf(new DocumentPrinter(_c.Invoice, false), System.IO.Path.Combine(TestEnv.Root, "x.pdf")); }).Message);
        }
    }
}
