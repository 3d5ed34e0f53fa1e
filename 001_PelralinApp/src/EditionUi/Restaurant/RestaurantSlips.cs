/*
 * Builds three printable restaurant slips (a kitchen ticket, a kitchen notice and a pre-bill),
 * each as a SlipPrinter filled row by row. Each method follows the same order: create the printer
 * with a localized title, add header rows, draw a rule, add body rows, draw a closing rule, then
 * call ApplyPage before returning it. In the last argument of Add, addon, note and reason rows
 * pass 1 and every other row passes 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Restaurant;
using Localization = Pelralin.Core.Localization;

namespace Pelralin.App.EditionUi.Restaurant
{
    public static class RestaurantSlips
    {
        public static SlipPrinter Kitchen(KitchenTicket t)
        {
            SlipPrinter sp = new SlipPrinter(Localization.L.T("lbl.kitchenTicket"));
            sp.Add(Localization.L.T("lbl.kitchenTicket"), null, true, true, true, 0);
            sp.Add(string.IsNullOrEmpty(t.Table) ? Localization.L.T("ot." + t.OrderType) : Localization.L.T("lbl.restTable") + " " + t.Table, null, true, true, true, 0);
            // When a daily number exists, its row is inserted at index 0, above the heading. The
            // U+200E left-to-right marks around the number keep it in the right order inside
            // right-to-left text.
            if (!string.IsNullOrEmpty(t.DailyNo))
                sp.Rows.Insert(0, new SlipPrinter.Row { Text = Localization.L.T("lbl.orderNo", "\u200E" + t.DailyNo + "\u200E"), Bold = true, Big = true, Center = true });
            // The order id appears only when there is no daily number, since that number already
            // heads the slip. For example, with DailyNo empty and OrderId 57 the row reads order
            // no 57, the time, then the waiter.
            sp.Add((string.IsNullOrEmpty(t.DailyNo) ? Localization.L.T("lbl.orderNo", new object[] { t.OrderId }) + "   " : "") + t.At.ToString("HH:mm") + "   " + t.Waiter, null, false, false, true, 0);
            sp.Rule();
            foreach (KitchenLine l in t.Lines)
            {
                sp.Add(Money.Q(l.Qty) + " × " + l.Item + (l.Reprint ? "  " + Localization.L.T("lbl.reprint") : ""), null, true, true, false, 0);
                foreach (string a in l.Addons) sp.Add("+ " + a, null, false, false, false, 1);
                if (!string.IsNullOrEmpty(l.Note)) sp.Add("** " + l.Note, null, true, false, false, 1);
            }
            sp.Rule();
            sp.ApplyPage();
            return sp;
        }

        public static SlipPrinter Notice(NoticeTicket t)
        {
            SlipPrinter sp = new SlipPrinter(Localization.L.T("lbl.kitchenNotice"));
            // A single "V" line switches the whole heading to the cancel label, even if other
            // kinds of line follow it.
            bool cancel = t.Lines.Any(l => l.Kind == "V");
            sp.Add(cancel ? Localization.L.T("lbl.kitchenCancel") : Localization.L.T("lbl.kitchenNotice"), null, true, true, true, 0);
            sp.Add(t.OrderLabel, null, true, true, true, 0);
            // This shows the current session user, not a value taken from the ticket.
            sp.Add(t.At.ToString("HH:mm") + "   " + AppState.Session.User.UserName, null, false, false, true, 0);
            sp.Rule();
            foreach (NoticeLine l in t.Lines)
            {
                // A "V" line prints its quantity and an optional reason. An "N" line prints the
                // item with its text, or the no-note label when the text is empty. Any other kind
                // prints only its text.
                if (l.Kind == "V")
                {
                    sp.Add(Localization.L.T("nk.V") + ": " + Money.Q(l.Qty) + " × " + l.Item, null, true, true, false, 0);
                    if (!string.IsNullOrEmpty(l.Text)) sp.Add(Localization.L.T("lbl.reason") + ": " + l.Text, null, false, false, false, 1);
                }
                else if (l.Kind == "N")
                    sp.Add(Localization.L.T("nk.N") + ": " + l.Item + "  ← " + (l.Text == "" ? Localization.L.T("lbl.noNote") : l.Text), null, true, true, false, 0);
                else
                    sp.Add(Localization.L.T("nk.M") + ": " + l.Text, null, true, true, false, 0);
            }
            sp.Rule();
            sp.ApplyPage();
            return sp;
        }

        public static SlipPrinter PreBill(Document d, Dictionary<int, MenuEntry> names, string title)
        {
            var s = AppState.Session;
            SlipPrinter sp = new SlipPrinter(Localization.L.T("lbl.preBillTitle"));
            // The Arabic company name is used when the UI is Arabic or when no English name is
            // set.
            sp.Add(Localization.L.Arabic || string.IsNullOrEmpty(s.Company.NameEn) ? s.Company.NameAr : s.Company.NameEn, null, true, true, true, 0);
            sp.Add(Localization.L.T("lbl.preBillTitle"), null, true, false, true, 0);
            // The title may hold several lines separated by '\n'. A null title gives one empty
            // row.
            foreach (string x in (title ?? "").Split('\n')) sp.Add(x.Trim(), null, false, false, true, 0);
            // This is the current time in invariant culture, not a date taken from the document.
            sp.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), null, false, false, true, 0);
            sp.Rule();
            foreach (DocLine l in d.Lines)
            {
                // A line with a ParentKey is treated as an addon, so it is prefixed with "+" and
                // indented.
                bool add = !string.IsNullOrEmpty(l.ParentKey);
                // The name comes from the menu map when ItemId is set and found there. Otherwise
                // it falls back to Description, or an empty string.
                string nm = l.ItemId.HasValue && names.ContainsKey(l.ItemId.Value) ? names[l.ItemId.Value].Name : (l.Description ?? "");
                sp.Add((add ? "+ " : "") + Money.Q(l.Qty) + " × " + nm, Money.F(l.LineTotal), false, false, false, add ? 1 : 0);
            }
            sp.Rule();
            // This prints d.Total as stored; it is not re-summed from the line totals.
            sp.Add(Localization.L.T("lbl.total"), Money.F(d.Total), true, true, false, 0);
            sp.Rule();
            sp.Add(Localization.L.T("lbl.preBillNote"), null, true, false, true, 0);
            sp.ApplyPage();
            return sp;
        }
    }
}
