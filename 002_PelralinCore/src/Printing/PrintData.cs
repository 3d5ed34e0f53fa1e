using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
	/// <summary>
	/// Everything one print of one document needs, with every number FORMATTED into text up front.
	/// Handing a template <c>1234.5</c> or <c>"1234.5"</c> and trusting its formatting would be wrong —
	/// a culture whose decimal separator is a comma turns that <c>"1234.5"</c> into <c>1,234</c>. So
	/// the presenter owns this step: it knows the field's own type, and it writes the finished string
	/// in the invariant culture. The template then only ever <i>binds to text</i>.
	/// </summary>
	public sealed class PrintData
	{
		// What the document IS — Fiscal / Standard / IsNote are orthogonal and drive the conditions.
		public bool Fiscal, Standard, IsNote, HasBuyer, HasDiscount, HasDocDiscount, MultiRate,
			HasNonStandardRate, HasAdvance, HasSupplyDate, HasNotes, HasDueDate, IsDraft, Phase2,
			BuyerHasVat, IsCancelled;

		public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.Ordinal);
		public readonly List<Dictionary<string, object>> Lines = new List<Dictionary<string, object>>();
		public readonly List<TaxRow> TaxRows = new List<TaxRow>();
		public readonly List<System.Collections.Generic.KeyValuePair<string, decimal>> Tenders = new List<System.Collections.Generic.KeyValuePair<string, decimal>>();
		public readonly Dictionary<string, byte[]> Images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
		public byte[] Logo;
		public string DocType = "SI";
		public QrState Qr;
		public string QrPayload = "", QrText = "", CancelReason = "";
		public ReportSubject Report;

		/// <summary>True only when the labels were rebuilt rather than captured at print time.</summary>
		public bool Reconstructed;

		public string Kind => Standard ? "Standard" : "Simplified";

		public object Get(string key) => Values.TryGetValue(key, out var v) ? v : null;

		/// <summary>
		/// The single place a raw value becomes the text the page prints. Driven by the DECLARED field
		/// type, not by the value's own runtime type — a <c>decimal</c> can be an amount, a percentage or a
		/// quantity, and those do not format alike.
		/// </summary>
		public static string Format(object v, string key)
		{
			// A null value prints as empty text. Callers rely on this so that a missing key makes
			// "HasValue" false.
			if (v == null) return "";
			var f = PrintCatalogue.Get(key);
			// A key absent from the catalogue formats as plain text. A DateTime then still prints
			// as a date, and a decimal as money.
			var t = f == null ? PrintFieldType.Text : f.Type;
			if (v is DateTime)
				return t == PrintFieldType.Time ? ((DateTime)v).ToString("HH:mm:ss", CultureInfo.InvariantCulture) : ((DateTime)v).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			if (v is decimal)
			{
				var d = (decimal)v;
				if (t == PrintFieldType.Percent) return d.ToString("0.##", CultureInfo.InvariantCulture) + "%";
				return t == PrintFieldType.Qty ? Money.Q(d) : Money.F(d);
			}
			if (v is int) return ((int)v).ToString(CultureInfo.InvariantCulture);
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		public string Text(string key) => Format(Get(key), key);

		public string LineText(Dictionary<string, object> line, string key) => Format(line.TryGetValue(key, out var v) ? v : null, key);

		/// <summary>The visibility conditions the template language names — no script, no swapped template.</summary>
		public bool Cond(string c, string binding, bool copy)
		{
			switch (c ?? "Always")
			{
				case "Always":              return true;
				case "HasBuyer":            return HasBuyer;
				case "IsStandard":          return Standard;
				case "IsSimplified":        return !Standard;
				case "IsNote":              return IsNote;
				case "HasDiscount":         return HasDiscount;
				case "HasDocDiscount":      return HasDocDiscount;
				case "MultiRate":           return MultiRate;
				case "HasNonStandardRate":  return HasNonStandardRate;
				case "HasAdvance":          return HasAdvance;
				case "HasSupplyDate":       return HasSupplyDate;
				case "HasNotes":            return HasNotes;
				case "HasDueDate":          return HasDueDate;
				case "IsCopy":              return copy;
				case "IsDraft":             return IsDraft;
				// This tests the formatted text, not the raw value. A key that is present but
				// holds an empty string counts as having no value.
				case "HasValue":            return !string.IsNullOrEmpty(Text(binding));
				case "Never":               return false;
				// An unknown condition name shows the section rather than hiding it.
				default:                    return true;
			}
		}

		public static string Legend(System.Collections.Generic.IEnumerable<TaxRow> rows) =>
			string.Join("   ·   ", rows.Select(r => "\u202A\"" + r.Category + "\"\u202C " + CategoryText(r.Category, r.Rate)).Distinct().ToArray());

		/// <summary>
		/// Splits a gross voucher price into the ex-VAT price and the discount. It must NOT be derived
		/// by re-multiplying the stored net amount by the rate on a line whose price is <i>already
		/// gross</i>. Text only — the stored vouchers are never changed.
		/// </summary>
		public static void ExVatPriceAndAllowance(Document d, DocLine l, string cat, out decimal price, out decimal allowance)
		{
			// The rate the price was grossed up BY — the line's saved rate, not today's setting.
			decimal rate = cat == "S" ? l.VatRate : 0m;
			// A zero or negative quantity divides by 1, so the per-unit price is never a division
			// by zero. It then equals the line's whole net plus the allowance.
			decimal qty = l.Qty > 0 ? l.Qty : 1m;
			// A typed line is one whose net still equals quantity × price − discount to within
			// 0.01. For example, 3 × 10.00 − 2.00 = 28.00 against a stored 28.00 keeps the typed
			// figures. Anything else is treated as grossed-up and is split below.
			if (!d.PricesIncVat && !l.TotalEntered && l.Qty > 0
				&& Math.Abs(Money.R2(l.Qty * l.UnitPrice - l.DiscountAmt) - l.NetAmount) <= 0.01m)
			{
				// Nothing was reverse-taxed. These are shown AS TYPED — returns store their lines
				// negative and read the same everywhere.
				allowance = l.DiscountAmt;
				price = l.UnitPrice;
				return;
			}
			// The NET the line was grossed up from: NetAmount plus the ex-VAT discount.
			allowance = l.DiscountAmt > 0 ? Money.R2(l.DiscountAmt * 100m / (100m + rate)) : 0m;
			// Shown to six decimals, rounded, not truncated — 5.00/3 is 1.666667, never 1.666666.
			price = Math.Round((l.NetAmount + allowance) / qty, 6, MidpointRounding.AwayFromZero);
		}

		/// <summary>A line as its classification says it is. The stored category is the owner’s statement; the rate alone would call a deliberately exempt line Standard.</summary>
		public static string CategoryOf(DocLine l)
		{
			// An invalid or empty stored category falls back to the rate: any positive rate gives
			// "S", and zero or less gives "Z".
			var cat = TaxCat.Valid(l.TaxCategory) ? l.TaxCategory : (l.VatRate > 0 ? "S" : "Z");
			return cat;
		}

		public static string CategoryText(string cat, decimal rate)
		{
			if (cat == "S") return L.In(true, "prt2.catS").Replace("{0}", rate.ToString("0.##", CultureInfo.InvariantCulture));
			return L.In(true, cat == "Z" ? "prt2.catZ" : cat == "E" ? "prt2.catE" : "prt2.catO");
		}

		/// <summary>Static-template path. Amounts are on.</summary>
		public static PrintData For(Db db, Document d, FiscalPrintFacts f, DocLabels labels)
		{
			return For(db, d, f, labels, true);
		}

		public static PrintData For(Db db, Document d, FiscalPrintFacts f, DocLabels labels, bool amounts)
		{
			return For(db, d, f, labels, amounts, TplFamily.Of(d.DocType));
		}

		/// <summary>
		/// The one assembler, told which template FAMILY it is filling. <paramref name="f"/> is the data
		/// layer's own word for what the document is — Fiscal / IsNote / Standard — so this assembler can
		/// never tell a page a return is a sale. <paramref name="labels"/> may be null for a draft never
		/// issued. The family decides which lists a page gets, rather than every document being handed
		/// the sales customer wording (“اختر العميل” / “بدون عميل”).
		/// </summary>
		public static PrintData For(Db db, Document d, FiscalPrintFacts f, DocLabels labels, bool amounts, string family)
		{
			// Reconstructed is only ever set from the labels. Without labels it stays false.
			var p = new PrintData { DocType = d.DocType, Reconstructed = labels != null && labels.Reconstructed };
			var issued = f.Issued;
			p.Fiscal = f.IsFiscal;
			p.Standard = f.Standard;
			p.IsNote = f.IsNote;
			// A draft is marked only where the document is fiscal or posts: a non-posting document
			// (a quotation, an order of any kind) must not be stamped ‘مَسودة/DRAFT’ forever.
			p.IsDraft = d.Status == "D" && (f.IsFiscal || d.Type.Posts);
			p.IsCancelled = d.Status == "C";
			p.CancelReason = (d.CancelReason ?? "").Trim();
			bool formal = family == "SalesDoc";
			p.Phase2 = PrintRules.Phase2On(db);
			p.Qr = f.Qr;
			p.QrPayload = f.QrPayload ?? "";
			// Only the Hold, Pending and Legacy states carry wording. Code and None leave QrText
			// empty.
			p.QrText = f.Qr == QrState.Hold ? (f.HoldText(true) ?? "") : f.Qr == QrState.Pending ? L.In(true, "prt.qrPending")
				: f.Qr == QrState.Legacy ? L.In(true, "prt.qrLegacy") : "";

			var v = p.Values;
			// The seller captured at issue, or the current company header.
			var seller = issued != null && issued.Seller != null ? issued.Seller : CompanyHeader.Current(db);
			// The e-mail always comes from the current company settings, even when the seller is a
			// snapshot.
			var ccMono = CompanyService.Load(db);
			v["Company.NameAr"] = seller.NameAr;
			v["Company.NameEn"] = seller.NameEn;
			v["Company.Address"] = seller.AddressAr;
			v["Company.AddressEn"] = seller.AddressEn;
			v["Company.VatNo"] = seller.VatNo;
			v["Company.CrNo"] = seller.CrNo;
			v["Company.Phone"] = seller.Phone;
			v["Company.Activity"] = seller.ActivityAr;
			v["Company.Email"] = ccMono.Email ?? "";
			// A logo that fails to load prints the page without a logo rather than failing the
			// print.
			try { p.Logo = CompanyService.GetLogo(db); } catch (Exception) { p.Logo = null; }

			// The customer is loaded once and reused for the page, the buyer id and the flags.
			var pty = (System.Collections.Generic.List<Party>)null;
			Party party = null;
			if (d.PartyId != null)
			{
				pty = db.Query("SELECT * FROM Parties WHERE Id=?", PartyService.Map, d.PartyId.Value);
				if (pty.Count > 0) party = pty[0];
			}
			if (party != null)
			{
				// The issue-time buyer snapshot is applied to the loaded party before any of its
				// fields are read below.
				if (issued != null && issued.Buyer != null) issued.Buyer.ApplyTo(party);
				// Unlabelled here — the static template prints on its own pre-labelled cols.
				v["Party.Name"] = party.NameAr ?? "";
				v["Party.NameEn"] = party.NameEn ?? "";
				v["Party.Code"] = party.Code ?? "";
				v["Party.VatNo"] = party.VatNo ?? "";
				v["Party.CrNo"] = party.CrNo ?? "";
				// The mobile number wins over the phone number whenever it is present.
				v["Party.Phone"] = string.IsNullOrEmpty(party.Mobile) ? (party.Phone ?? "") : party.Mobile;
				v["Party.Address"] = !string.IsNullOrWhiteSpace(party.Address) ? party.Address.Trim() : party.AddressLine;
				// On an issued document the buyer id is the snapshot, not the card the customer carries
				// today. Printed ONLY when there is no VAT number.
				var idNumber = issued != null && issued.Buyer != null ? issued.Buyer.IdNumber : party.IdNumber;
				// A buyer with a VAT number never gets an OtherId key, so the template's other-id
				// section stays empty.
				if (!string.IsNullOrEmpty(idNumber) && string.IsNullOrEmpty(party.VatNo)) v["Party.OtherId"] = idNumber;
			}
			// A party without an Arabic name counts as no buyer, even though its other fields were
			// filled above.
			p.HasBuyer = party != null && !string.IsNullOrWhiteSpace(party.NameAr);
			p.BuyerHasVat = party != null && !string.IsNullOrWhiteSpace(party.VatNo);

			v["Doc.KindTitle"] = f.Title(true) ?? d.Type.Name(true);
			v["Doc.KindTitleEn"] = f.Title(false) ?? d.Type.Name(false);
			v["Doc.TypeTitle"] = d.Type.Name(true);
			v["Doc.No"] = DocumentService.NoText(d.DocNo);
			// Issued documents print the issue date. A draft prints its own document date.
			v["Doc.IssueDate"] = issued != null ? issued.IssuedAtLocal.Date : d.DocDate.Date;
			if (issued != null) v["Doc.IssueTime"] = issued.IssuedAtLocal;
			// Supplied only when the supply date differs from the issue date.
			if (issued != null && d.DocDate.Date != issued.IssuedAtLocal.Date)
			{
				v["Doc.SupplyDate"] = d.DocDate.Date;
				p.HasSupplyDate = true;
			}
			if (d.DueDate != null)
			{
				v["Doc.DueDate"] = d.DueDate.Value.Date;
				p.HasDueDate = true;
			}
			if (!string.IsNullOrEmpty(d.PayMode)) v["Doc.PayMode"] = L.In(true, "pay." + d.PayMode);
			if (labels != null)
			{
				v["Doc.Warehouse"] = labels.Warehouse.Pick(true);
				v["Doc.SalesRep"] = labels.Rep.Pick(true);
				v["Doc.CostCenter"] = labels.CostCenter.Pick(true);
				v["Doc.Project"] = labels.Project.Pick(true);
				v["Doc.Cashier"] = labels.Cashier ?? "";
				// The edition's own fields, already resolved to names by the presenter.
				foreach (var kv in labels.Edition)
					// IsEditionField admits only a declared module field.
					if (EditionRegistry.IsEditionField(kv.Key)) v[kv.Key] = kv.Value;
			}
			v["Doc.Reference"] = d.Reference ?? "";
			v["Doc.CustomerPoNo"] = d.CustomerPoNo ?? "";
			v["Doc.Notes"] = d.Notes ?? "";
			// Edition print fields: each module fills its own.
			EditionRegistry.FillPrintData(db, d, p);
			if (d.DocType == "QT" || d.DocType == "SO")
			{
				v["Quote.Attention"] = d.QtAttention ?? "";
				v["Quote.Phone"] = d.QtPhone ?? "";
				v["Quote.Email"] = d.QtEmail ?? "";
				v["Quote.Subject"] = d.QtSubject ?? "";
				if (d.ValidUntil != null) v["Quote.ValidUntil"] = d.ValidUntil.Value.Date;
				if (d.DeliveryDate != null) v["Quote.DeliveryDate"] = d.DeliveryDate.Value.Date;
				// An all-zero terms row is "no terms" — the terms block stays hidden.
				if (d.TermsSignPct != 0 || d.TermsSupplyPct != 0 || d.TermsDeliveryPct != 0)
				{
					v["Quote.TermsSignPct"] = d.TermsSignPct;
					v["Quote.TermsSupplyPct"] = d.TermsSupplyPct;
					v["Quote.TermsDeliveryPct"] = d.TermsDeliveryPct;
				}
			}
			if (d.Type.Group == "purchases" || d.DocType == "PO")
			{
				if (!string.IsNullOrEmpty(d.ImportVat))
					v["Purchase.ImportMode"] = L.In(true, "imp.mode." + d.ImportVat);
				v["Purchase.CustomsDeclNo"] = d.CustomsDeclNo ?? "";
				if (d.CustomsDeclDate != null) v["Purchase.CustomsDeclDate"] = d.CustomsDeclDate.Value.Date;
			}
			p.HasNotes = !string.IsNullOrWhiteSpace(d.Notes);

			// —— lines ——
			// An account document's lines ARE debits and credits — there is no price, no quantity and no
			// VAT behind them, so the family that owns them fills a different page outright.
			var tfe = TplFamily.Def(family);
			// Account pages return here with no tax rows, no Totals from the item path and no
			// tenders. AccountLines sets its own totals.
			if (tfe != null && tfe.AccountLines) { AccountLines(db, d, labels, p); return p; }
			// The stock pages share neither a grid nor a signature block — they are told apart.
			if (tfe != null && tfe.Id == "StockDoc")
			{
				StockLines(db, d, labels, p, amounts);
				return p;
			}

			// A note or a purchase return prints the document it adjusts.
			if (p.IsNote || d.DocType == "PR")
			{
				if (p.IsNote) v["Doc.NoteReason"] = d.NoteReason ?? "";
				if (d.SourceDocId != null)
				{
					var src = db.Query("SELECT DocNo, DocDate FROM Documents WHERE Id=?", r => new { No = Db.I(r, "DocNo"), Date = Convert.ToDateTime(r["DocDate"]) }, d.SourceDocId.Value);
					var srcIssued = TaxInvoiceService.Get(db, d.SourceDocId.Value);
					if (src.Count > 0)
					{
						v["Doc.SourceNo"] = DocumentService.NoText(src[0].No);
						// The issue date of the original invoice when it was issued, else its own date.
						v["Doc.SourceDate"] = (srcIssued != null ? srcIssued.IssuedAtLocal : src[0].Date).Date;
					}
				}
			}

			// Printed line numbers run 1, 2, 3… in list order, independent of the stored LineNum.
			int n = 1;
			// Item and unit names are cached per page, so a repeated item costs one query.
			var itemName = new System.Collections.Generic.Dictionary<int, string[]>();
			var unitName = new System.Collections.Generic.Dictionary<int, string>();
			foreach (var l in d.Lines)
			{
				// Labels captured at print time win. The database is read only when a line has no
				// label.
				var ll = labels != null ? labels.Line(l.LineNum) : null;
				string code = "", nameAr = "", nameEn = "", unitAr = "";
				if (ll != null)
				{
					code = ll.Code; nameAr = ll.NameAr; nameEn = ll.NameEn; unitAr = ll.UnitAr;
				}
				else
				{
					if (l.ItemId != null)
					{
						string[] it;
						if (!itemName.TryGetValue(l.ItemId.Value, out it))
						{
							var rows = db.Query("SELECT Code, NameAr, NameEn FROM Items WHERE Id=?", r => new[] { Db.S(r, "Code"), Db.S(r, "NameAr"), Db.S(r, "NameEn") }, l.ItemId.Value);
							it = rows.Count > 0 ? rows[0] : new[] { "", "", "" };
							itemName[l.ItemId.Value] = it;
						}
						code = it[0]; nameAr = it[1]; nameEn = it[2];
					}
					if (l.UnitId != null)
					{
						string u;
						if (!unitName.TryGetValue(l.UnitId.Value, out u))
						{
							var rows = db.Query("SELECT NameAr, NameEn FROM Units WHERE Id=?", r => new[] { Db.S(r, "NameAr"), Db.S(r, "NameEn") }, l.UnitId.Value);
							u = rows.Count > 0 ? rows[0][0] : "";
							unitName[l.UnitId.Value] = u;
						}
						unitAr = u;
					}
				}

				// A line description ADDS to the item name, it never replaces it. When they are the
				// same text the name is printed once. Text only; neither value is rewritten.
				string itemCell = nameAr ?? "";
				if (!string.IsNullOrWhiteSpace(l.Description) && l.Description.Trim() != itemCell)
					itemCell = itemCell.Length == 0 ? l.Description.Trim() : itemCell + "\n" + l.Description.Trim();
				string cat = CategoryOf(l);
				var row = new Dictionary<string, object>(StringComparer.Ordinal);
				// The number is stored as a decimal, so it goes through the decimal branch of
				// Format like the other numbers.
				row["Line.Num"] = (decimal)n;
				row["Line.Code"] = code ?? "";
				row["Line.Description"] = itemCell;
				row["Line.NameEn"] = nameEn ?? "";
				row["Line.Unit"] = unitAr ?? "";
				row["Line.Note"] = (l.LineNote ?? "").Trim();
				var cell = (string.IsNullOrEmpty(code) ? "" : code + "  ") + itemCell;
				if (!string.IsNullOrWhiteSpace(l.LineNote)) cell = cell + "\n" + l.LineNote.Trim();
				row["Line.ItemCell"] = cell;
				// On an invoice the price and allowance are EX-VAT, derived from the stored gross
				// figures. Any other document shows amounts exactly as typed.
				decimal dispPrice, dispAllow;
				// Only the SalesDoc family splits prices to ex-VAT. Every other family prints the
				// stored price and discount.
				if (formal) ExVatPriceAndAllowance(d, l, cat, out dispPrice, out dispAllow);
				else { dispPrice = l.UnitPrice; dispAllow = l.DiscountAmt; }
				row["Line.Qty"] = l.Qty;
				row["Line.Price"] = dispPrice;
				// Price incl. VAT, per piece.
				row["Line.GrossPrice"] = l.GrossPrice;
				row["Line.DiscountAmt"] = dispAllow;
				row["Line.Net"] = l.NetAmount;
				// Non-S lines print a zero rate whatever rate is saved on them.
				row["Line.VatRate"] = cat == "S" ? l.VatRate : 0m;
				row["Line.TaxCode"] = cat;
				row["Line.VatAmount"] = l.VatAmount;
				// A document type without VAT prints the net as its line total.
				row["Line.Total"] = d.Type.HasVat ? l.LineTotal : l.NetAmount;
				p.Lines.Add(row);
				n++;
			}

			p.HasDiscount = d.Lines.Any(l => l.DiscountAmt != 0);
			// By category+rate, priced item lines only — a free promo unit carries no tax to report.
			foreach (var g in d.Lines.Where(l => l.ItemId != null && (l.NetAmount != 0 || l.VatAmount != 0))
				.GroupBy(l => CategoryOf(l) + "|" + (CategoryOf(l) == "S" ? l.VatRate : 0m).ToString("0.####", CultureInfo.InvariantCulture))
				.OrderBy(g => g.Key, StringComparer.Ordinal))
			{
				var any = g.First(); string c = CategoryOf(any);
				p.TaxRows.Add(new TaxRow { Category = c, Rate = c == "S" ? any.VatRate : 0m, Taxable = g.Sum(l => l.NetAmount), Vat = g.Sum(l => l.VatAmount) });
			}
			// MultiRate means more than one category or rate group. Non-S categories at the same
			// rate still count as separate rows.
			p.MultiRate = p.TaxRows.Count > 1;
			p.HasNonStandardRate = p.TaxRows.Any(r => r.Category != "S");

			v["Totals.SubTotal"] = d.SubTotal;
			// On an invoice the discount is the sum of the printed ex-VAT line discounts.
			decimal totalDisc = formal ? p.Lines.Sum(x => (decimal)x["Line.DiscountAmt"]) : d.DiscountTotal;
			// Zero means none.
			if (totalDisc != 0) v["Totals.DiscountTotal"] = totalDisc;
			// An import purchase books NO VAT on the supplier invoice and settles it at customs —
			// the page carries the import VAT lines, not a VAT charge.
			bool importSettled = !formal && ImportVatMode.IsImport(d.ImportVat);
			if (!importSettled) v["Totals.VatTotal"] = d.VatTotal;
			if (importSettled)
			{
				v["Purchase.ImportVatBase"] = d.ImportVatBase;
				v["Purchase.ImportVatRate"] = d.ImportVatRate;
				v["Purchase.ImportVatAmount"] = d.ImportVatAmount;
				v["Purchase.ImportVatKind"] = L.In(true, "imp.vatOf." + d.ImportVat);
			}
			if (!formal && d.LandedCost != 0) v["Purchase.LandedCost"] = d.LandedCost;  // informational only
			// A VAT-bearing type prints the invoice total. The words below use the same figure.
			v["Totals.Total"] = d.Type.HasVat ? d.InvoiceTotal : d.Total;
			// A deducted advance is printed ONLY when there is one.
			if (d.Prepaid != 0)
			{
				v["Totals.AdvanceDeducted"] = d.Prepaid;
				// The amount due is the stored Total, printed beside the invoice total when an
				// advance was deducted.
				v["Totals.AmountDue"] = d.Total;
				p.HasAdvance = true;
			}
			v["Totals.AmountWordsAr"] = ArabicWords.Riyals(d.Type.HasVat ? d.InvoiceTotal : d.Total);
			v["Totals.TotalQty"] = d.Lines.Sum(l => l.Qty);
			v["Totals.LinesCount"] = (decimal)d.Lines.Count;

			// A multi-tender sale breaks ONE amount into several tender cells, split from the
			// stored payment rows.
			if (d.PayMode == "M")
			{
				foreach (var pp in d.Payments)
					p.Tenders.Add(new System.Collections.Generic.KeyValuePair<string, decimal>(L.In(true, "pay." + pp.PayMode), pp.Amount));
			}
			else if (!string.IsNullOrEmpty(d.PayMode) && d.PayMode != "R" && d.Total != 0)
				p.Tenders.Add(new System.Collections.Generic.KeyValuePair<string, decimal>(L.In(true, "pay." + d.PayMode), d.Total));
			// Pay.Total exists only when at least one tender row was added.
			if (p.Tenders.Count > 0) v["Pay.Total"] = p.Tenders.Sum(x => x.Value);

			// A fiscal document carries the statement that the line prices already contain VAT.
			if (p.Fiscal)
			{
				v["Tax.IncludesVatStatement"] = L.In(true, "prt2.inclVat");
				// The tax TREATMENT narration, in Arabic. Only when a narration comes back —
				// a not-yet-decided document never carries a "treatment" field.
				if (TaxInvoiceService.TaxTreatmentNarration(d, true) is string treatment) v["Tax.TreatmentNarration"] = treatment;
				// The legend is built from the tax rows, so lines without an item never add a code
				// to it.
				v["Tax.CodeLegend"] = Legend(p.TaxRows);
			}
			if (p.Qr == QrState.Code) v["Tax.QrPayload"] = p.QrPayload;

			// The receipt shape replaces the totals box with a slip-local block, filled here at the
			// one assembler every print caller shares.
			if (tfe != null && tfe.Kind == "Slip")
				Slip(db, d, tfe, p);
			return p;
		}

		/// <summary>
		/// The receipt’s own block. Tax amounts, tax rates and the tax number are not in a receipt's
		/// language: every <c>Tax.*</c> and <c>Pay.*</c> binding and the tax-coded line keys are REMOVED
		/// from the data, so the empty conditional sections collapse to blank.
		/// </summary>
		static void Slip(Db db, Document d, TplFamilyDef fam, PrintData p)
		{
			// The flags are cleared as well as the keys, so every fiscal, draft and QR condition
			// evaluates false on a receipt.
			p.Fiscal = false;
			p.Standard = false;
			p.IsNote = false;
			p.IsDraft = false;
			// A receipt carries NO fiscal signing data.
			p.Qr = QrState.None;
			p.QrPayload = "";
			p.QrText = "";
			p.TaxRows.Clear();
			p.MultiRate = false;
			p.HasNonStandardRate = false;
			// The keys are copied with ToList before removal, because removing from a dictionary
			// while enumerating its keys throws.
			foreach (var k in p.Values.Keys.Where(x => x.StartsWith("Tax.", StringComparison.Ordinal) || x.StartsWith("Pay.", StringComparison.Ordinal) ||
				x == "Doc.KindTitle" || x == "Doc.KindTitleEn" || x == "Totals.VatTotal" || x == "Totals.TaxableByRate" || x == "Totals.SubTotal" ||
				x == "Doc.PayMode" || x == "Totals.AmountWordsAr").ToList()) p.Values.Remove(k);
			foreach (var row in p.Lines)
				foreach (var k in row.Keys.Where(x => x == "Line.VatAmount" || x == "Line.VatRate" || x == "Line.TaxCode" || x == "Line.Net" || x == "Line.Price").ToList()) row.Remove(k);
			p.Tenders.Clear();

			// The document number belongs to a posted sale only.
			if (d.Status != "P") p.Values.Remove("Doc.No");
			// The family's own fill runs after the removals, so any value it sets survives.
			if (fam.Fill != null) fam.Fill(db, d, p);
		}

		/// <summary>An account document prints its own lines — two columns of money behind a description and an account — in place of an items table.</summary>
		static void AccountLines(Db db, Document d, DocLabels labels, PrintData p)
		{
			var v = p.Values;
			int n = 1;
			string firstParty = "";
			// A multi-party entry prints a line per party but only ONE voucher-level party.
			var partySet = new System.Collections.Generic.HashSet<string>();
			// Accounts and parties are resolved once per page.
			var accs = new Dictionary<int, string[]>();
			var parties = new Dictionary<int, string[]>();
			Func<int, string[]> accLookup = delegate(int id)
			{
				string[] hit;
				if (accs.TryGetValue(id, out hit)) return hit;
				var rows = db.Query("SELECT Code, NameAr FROM Accounts WHERE Id=?", rr => new[] { Db.S(rr, "Code"), Db.S(rr, "NameAr") }, id);
				hit = rows.Count > 0 ? rows[0] : new[] { "", "" };
				accs[id] = hit;
				return hit;
			};
			Func<int, string[]> partyLookup = delegate(int id)
			{
				string[] hit;
				if (parties.TryGetValue(id, out hit)) return hit;
				var rows = db.Query("SELECT NameAr, AccountId FROM Parties WHERE Id=?", rr => new[] { Db.S(rr, "NameAr"), Db.I(rr, "AccountId").ToString(CultureInfo.InvariantCulture) }, id);
				hit = rows.Count > 0 ? rows[0] : new[] { "", "0" };
				parties[id] = hit;
				return hit;
			};
			foreach (var l in d.Lines)
			{
				var ll = labels != null ? labels.Line(l.LineNum) : null;
				string accCode = "", accAr = "", partyAr = "";
				if (ll != null) { accCode = ll.AccCode; accAr = ll.AccAr; partyAr = ll.PartyAr; }
				// A label's account name is kept as is. Without one, a line's party account
				// replaces the line's own account.
				if (string.IsNullOrEmpty(accAr))
				{
					int accId = l.AccountId ?? 0;
					if (l.PartyId != null)
					{
						var pa = partyLookup(l.PartyId.Value);
						if (string.IsNullOrEmpty(partyAr)) partyAr = pa[0];
						// A party that is not found yields "0", so no account lookup follows and
						// the account cells stay empty.
						accId = int.Parse(pa[1], CultureInfo.InvariantCulture);
					}
					if (accId > 0) { var ar = accLookup(accId); accCode = ar[0]; accAr = ar[1]; }
				}
				else if (string.IsNullOrEmpty(partyAr) && l.PartyId != null)
					partyAr = partyLookup(l.PartyId.Value)[0];
				if (firstParty.Length == 0 && !string.IsNullOrEmpty(partyAr)) firstParty = partyAr;
				if (!string.IsNullOrEmpty(partyAr)) partySet.Add(partyAr);
				var row = new Dictionary<string, object>(StringComparer.Ordinal);
				row["Line.Num"] = (decimal)n;
				row["Line.AccountCode"] = accCode ?? "";
				row["Line.AccountName"] = accAr ?? "";
				row["Line.PartyName"] = partyAr ?? "";
				row["Line.Memo"] = (l.Description ?? "").Trim();
				row["Line.Debit"] = l.Debit;
				row["Line.Credit"] = l.Credit;
				// Receipts print the credit and payments print the debit. Any other voucher prints
				// debit plus credit.
				row["Line.Amount"] = d.DocType == "RV" ? l.Credit : (d.DocType == "PV" ? l.Debit : l.Debit + l.Credit);
				p.Lines.Add(row);
				n++;
			}
			// An opening balance that does not balance prints its imbalance as a numbered line
			// against the system opening account. The stored voucher is unchanged; the totals are
			// summed from the printed rows, after this line.
			if (d.DocType == "OB")
			{
				// For example, debits of 1,000 against credits of 800 add a line crediting 200.
				// Credits of 800 against debits of 1,000 on the other side add a debit of 200
				// instead.
				decimal tDr = d.Lines.Sum(x => x.Debit), tCr = d.Lines.Sum(x => x.Credit);
				if (tDr != tCr)
				{
					// A missing opening account leaves the code and name empty, but the balancing
					// line still prints.
					var ob = db.Scalar("SELECT Code FROM Accounts WHERE SystemKey=?", "OPENING");
					var oo = db.Scalar("SELECT NameAr FROM Accounts WHERE SystemKey=?", "OPENING");
					var row = new Dictionary<string, object>(StringComparer.Ordinal);
					row["Line.Num"] = (decimal)n;
					row["Line.AccountCode"] = ob == null ? "" : ob.ToString();
					row["Line.AccountName"] = oo == null ? "" : oo.ToString();
					row["Line.PartyName"] = "";
					row["Line.Memo"] = L.In(true, "lbl.openingDiff");
					row["Line.Debit"] = tCr > tDr ? tCr - tDr : 0m;
					row["Line.Credit"] = tDr > tCr ? tDr - tCr : 0m;
					row["Line.Amount"] = Math.Abs(tDr - tCr);
					p.Lines.Add(row);
				}
			}

			// This counts printed rows, so the opening balancing line is included.
			v["Totals.LinesCount"] = (decimal)p.Lines.Count;
			if (d.DocType == "RV" || d.DocType == "PV")
			{
				// The page binds ONE Total — for a voucher that is the cash amount, printed in its
				// own "المبلغ / الكلمات" box.
				v["Totals.Total"] = d.Total;
				v["Totals.AmountWordsAr"] = ArabicWords.Riyals(d.Total);
				// The voucher's party: the single line party, else the document's own party, else
				// a "many parties" note.
				string vParty = partySet.Count == 1 ? firstParty : "";
				if (vParty.Length == 0 && d.PartyId != null) vParty = partyLookup(d.PartyId.Value)[0];
				if (vParty.Length == 0 && partySet.Count > 1) vParty = L.In(true, "prt2.manyParties");
				if (vParty.Length > 0) v["Voucher.Party"] = vParty;
			}
			else
			{
				// The totals are summed from the printed rows, so they include the opening
				// balancing line and come out equal.
				v["Totals.DebitTotal"] = p.Lines.Sum(x => (decimal)x["Line.Debit"]);
				v["Totals.CreditTotal"] = p.Lines.Sum(x => (decimal)x["Line.Credit"]);
			}
			if (d.DocType == "RV" || d.DocType == "PV")
			{
				// The bank or treasury account, and the cheque fields. Each key only when
				// stored, so the conditional section collapses.
				if (d.CashBankId != null)
				{
					var cb = db.Scalar("SELECT NameAr FROM CashBanks WHERE Id=?", d.CashBankId.Value);
					if (cb != null) v["Voucher.CashBank"] = cb.ToString();
				}
				if (!string.IsNullOrEmpty(d.ChequeNo)) v["Voucher.ChequeNo"] = d.ChequeNo;
				if (!string.IsNullOrEmpty(d.ChequeBank)) v["Voucher.ChequeBank"] = d.ChequeBank;
				if (d.ChequeDue != null) v["Voucher.ChequeDue"] = d.ChequeDue.Value.Date;
			}
		}

		/// <summary>Lines, warehouses and totals of a stock document. Availability is deliberately absent: a stamped count does not answer for any later one.</summary>
		static void StockLines(Db db, Document d, DocLabels labels, PrintData p, bool amounts)
		{
			var v = p.Values;
			// A label warehouse set by the common path is kept. Only a missing or empty label
			// triggers a lookup.
			if (labels == null || labels.Warehouse.IsEmpty)
			{
				if (d.WarehouseId != null)
				{
					var wh = db.Scalar("SELECT NameAr FROM Warehouses WHERE Id=?", d.WarehouseId.Value);
					if (wh != null) v["Doc.Warehouse"] = wh.ToString();
				}
			}
			// A transfer's second warehouse is a column, not text inside a cell.
			if (labels != null && !labels.ToWarehouse.IsEmpty) v["Doc.ToWarehouse"] = labels.ToWarehouse.Pick(true);
			else if (d.ToWarehouseId != null)
			{
				var wh = db.Scalar("SELECT NameAr FROM Warehouses WHERE Id=?", d.ToWarehouseId.Value);
				if (wh != null) v["Doc.ToWarehouse"] = wh.ToString();
			}

			int n = 1; decimal total = 0, costTotal = 0;
			// A count document never prints costs, and neither does a print with amounts off.
			bool showCost = amounts && d.Type.Stock != StockEffect.Count;
			// Resolved once per page, as in the account path above.
			var itemName = new System.Collections.Generic.Dictionary<int, string[]>();
			var unitName = new System.Collections.Generic.Dictionary<int, string>();
			foreach (var l in d.Lines)
			{
				var ll = labels != null ? labels.Line(l.LineNum) : null;
				string code = "", nameAr = "", nameEn = "", unitAr = "";
				if (ll != null) { code = ll.Code; nameAr = ll.NameAr; nameEn = ll.NameEn; unitAr = ll.UnitAr; }
				else
				{
					if (l.ItemId != null)
					{
						string[] it;
						if (!itemName.TryGetValue(l.ItemId.Value, out it))
						{
							var rows = db.Query("SELECT Code, NameAr, NameEn FROM Items WHERE Id=?", r => new[] { Db.S(r, "Code"), Db.S(r, "NameAr"), Db.S(r, "NameEn") }, l.ItemId.Value);
							it = rows.Count > 0 ? rows[0] : new[] { "", "", "" };
							itemName[l.ItemId.Value] = it;
						}
						code = it[0]; nameAr = it[1]; nameEn = it[2];
					}
					if (l.UnitId != null)
					{
						string u;
						if (!unitName.TryGetValue(l.UnitId.Value, out u))
						{
							var ux = db.Scalar("SELECT NameAr FROM Units WHERE Id=?", l.UnitId.Value);
							u = ux == null ? "" : ux.ToString();
							unitName[l.UnitId.Value] = u;
						}
						unitAr = u;
					}
				}
				string cell = nameAr ?? "";
				if (!string.IsNullOrWhiteSpace(l.Description) && l.Description.Trim() != cell)
					cell = cell.Length == 0 ? l.Description.Trim() : cell + "\n" + l.Description.Trim();
				// Count documents print the counted quantity, and the quantity total sums that
				// same figure.
				decimal q = d.Type.Stock == StockEffect.Count ? l.CountedQty : l.Qty;
				var row = new Dictionary<string, object>(StringComparer.Ordinal);
				row["Line.Num"] = (decimal)n;
				row["Line.Code"] = code ?? "";
				row["Line.Description"] = cell;
				row["Line.NameEn"] = nameEn ?? "";
				row["Line.Unit"] = unitAr ?? "";
				row["Line.ItemCell"] = (string.IsNullOrEmpty(code) ? "" : code + "  ") + cell;
				row["Line.Qty"] = q;
				row["Line.Note"] = "";
				if (showCost)
				{
					// The per-BASE-unit cost grossed up to the line unit's factor, so
					// quantity × unit cost reconciles to the row total.
					row["Stock.UnitCost"] = Math.Round(l.UnitCost * (l.Factor == 0 ? 1m : l.Factor), 4, MidpointRounding.AwayFromZero);
					row["Stock.CostAmount"] = l.CostAmount; costTotal += l.CostAmount;
				}
				p.Lines.Add(row);
				total += q; n++;
			}
			v["Totals.TotalQty"] = total;
			// The line count equals the printed row count, since no extra rows are added here.
			v["Totals.LinesCount"] = (decimal)d.Lines.Count;
			if (showCost) v["Stock.CostTotal"] = costTotal;
		}

		/// <summary>
		/// Builds a report or a statement. There is no document, no lines and no tax section on it —
		/// so this must NOT be reached through <see cref="For(Db, Document, FiscalPrintFacts, DocLabels)"/>.
		/// </summary>
		public static PrintData ForReport(Db db, ReportSubject s)
		{
			var p = FromReport(s);
			var v = p.Values;
			var c = CompanyHeader.Current(db);
			var g = CompanyService.Load(db);
			v["Company.NameAr"] = c.NameAr;
			v["Company.NameEn"] = c.NameEn;
			v["Company.Address"] = c.AddressAr;
			v["Company.AddressEn"] = c.AddressEn;
			v["Company.VatNo"] = c.VatNo;
			v["Company.CrNo"] = c.CrNo;
			v["Company.Phone"] = c.Phone;
			v["Company.Activity"] = c.ActivityAr;
			v["Company.Email"] = g.Email ?? "";
			try { p.Logo = CompanyService.GetLogo(db); } catch (Exception) { p.Logo = null; }

			// A statement's partner block: name and code, address, phone and both registration
			// numbers. Guarded, so a partner deleted while its statement was open still prints.
			if (s.IsStatement)
			{
				var pr = db.Query("SELECT * FROM Parties WHERE Id=?", PartyService.Map, s.PartyId.Value);
				if (pr.Count > 0)
				{
					var pq = pr[0];
					v["Party.Name"] = pq.NameAr ?? "";
					v["Party.NameEn"] = pq.NameEn ?? "";
					v["Party.Code"] = pq.Code ?? "";
					v["Party.VatNo"] = pq.VatNo ?? "";
					v["Party.CrNo"] = pq.CrNo ?? "";
					v["Party.Phone"] = string.IsNullOrEmpty(pq.Mobile) ? (pq.Phone ?? "") : pq.Mobile;
					v["Party.Address"] = !string.IsNullOrWhiteSpace(pq.Address) ? pq.Address.Trim() : pq.AddressLine;
					p.HasBuyer = !string.IsNullOrWhiteSpace(pq.NameAr);
				}
			}
			return p;
		}

		/// <summary>Turns the report's rows into the template's own grid. Every cell is FORMATTED here — no row leaves this method raw.</summary>
		public static PrintData FromReport(ReportSubject s)
		{
			// A null report prints as an empty report with only the title and print stamp.
			var r = s.Report ?? new ReportResult();
			var p = new PrintData { Report = s, DocType = s.IsStatement ? "STM" : "RPT", Fiscal = false, Qr = QrState.None };
			var v = p.Values;
			v["Report.Title"] = r.Title ?? "";
			if (!string.IsNullOrEmpty(r.Subtitle)) v["Report.Subtitle"] = r.Subtitle;
			// UNLABELLED — the template carries its own label.
			if (!string.IsNullOrEmpty(s.PrintedBy)) v["Report.PrintedBy"] = s.PrintedBy;
			// The print time is formatted here already, so it reaches the page as text.
			v["Report.PrintedAt"] = s.PrintedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
			v["Report.RowCount"] = (decimal)r.Rows.Count;
			if (r.FooterLines.Count > 0)
			{
				v["Report.FooterText"] = string.Join("\n", r.FooterLines.ToArray());
				p.HasNotes = true;
			}
			for (int i = 0; i < r.Rows.Count; i++)
			{
				var row = Cells(r, r.Rows[i]);
				// Greyed rows keep their position and cells. Only the flag differs.
				if (r.NoTotalRows.Contains(i)) row["Rpt.Grey"] = true;
				p.Lines.Add(row);
			}
			// The total row is one of THE ROWS — same cells, same columns — flagged so the template
			// can stress it.
			if (r.Totals != null) { var tr = Cells(r, r.Totals); tr["Rpt.IsTotal"] = true; p.Lines.Add(tr); }

			if (s.IsStatement)
			{
				var f = r.Figures;
				// The statement requires all four figures; the indexer reads them without a
				// fallback.
				decimal closing = f["Closing"];
				v["Stmt.Opening"] = f["Opening"];
				v["Stmt.Debit"] = f["Debit"];
				v["Stmt.Credit"] = f["Credit"];
				// The magnitude and the side print separately. A zero closing has no side and no
				// owe wording.
				v["Stmt.Closing"] = Math.Abs(closing);
				// Debit-normal: positive closing = receivable (we are owed),
				// negative = amount owed.
				if (closing != 0) v["Stmt.ClosingSide"] = L.In(true, closing > 0 ? "lbl.dr" : "lbl.cr");
				// The signed amount, spoken: Dr → you owe, Cr → we owe.
				v["Stmt.ClosingWords"] = ArabicWords.Riyals(Math.Abs(closing))
					+ (closing == 0 ? "" : " — " + L.In(true, closing > 0 ? "lbl.stmtYouOwe" : "lbl.stmtWeOwe"));
				// Ageing prints only when at least four buckets are present. Extra buckets are
				// ignored.
				if (s.Aging != null && s.Aging.Length >= 4)
				{
					v["Stmt.Age1"] = s.Aging[0]; v["Stmt.Age2"] = s.Aging[1];
					v["Stmt.Age3"] = s.Aging[2]; v["Stmt.Age4"] = s.Aging[3];
				}
			}
			return p;
		}

		static Dictionary<string, object> Cells(ReportResult r, object[] row)
		{
			var d = new Dictionary<string, object>(StringComparer.Ordinal);
			// Row cells beyond the row's length are formatted as null, so short rows still fill
			// every column.
			for (int i = 0; i < r.Columns.Count; i++) d["Rpt." + i.ToString(CultureInfo.InvariantCulture)] = ReportCells.Text(row != null && i < row.Length ? row[i] : null, r.Columns[i].Kind);
			return d;
		}
	}

}
