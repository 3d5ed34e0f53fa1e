/*
 * Plugs the pharmacy edition into the main window: a menu group with the workspace, the setup form
 * and four reports, a toolbar button, a map from command keys to the pharmacy module, a
 * favourite-workspace handler and a drug card button on the item card. Each command is created
 * together with the permission key it needs, and ModuleOfCommand names the module a command key
 * belongs to. The definitions in PharmacyReports create a fresh PharmacyService on the current
 * session each time they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Pharmacy;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Pharmacy
{
    /// <summary>
    /// Pharmacy edition UI: the main workspace, the setup screen, the item
    /// card's drug card button, the toolbar and menu contributions, and the
    /// reports.
    /// </summary>
    public sealed class PharmacyUi : AppEditionModule
    {
        public override string EditionId { get { return "pharmacy"; } }
        /// <summary>
        /// Static, so every call reads the session that is current at that moment.
        /// </summary>
        private static Session S { get { return AppState.Session; } }

        public static void OpenScreen(MainForm host)
        {
            host.Open("pharmacy", () => new PharmacyForm());
        }

        public override IEnumerable<ToolStripItem> Menus(MainForm host)
        {
            ToolStripMenuItem group = host.CommandGroup("mnu.pharmacyMenu",
                host.Command("mnu.pharmacy", () => OpenScreen(host), Keys.None, "pharm.use"),
                host.Command("mnu.pharmacySetup", () => host.Open("pharmacySetup", () => new PharmacySetupForm()), Keys.None, "items.view"),
                new ToolStripSeparator(),
                host.CommandGroup("mnu.pharmacyReports",
                    host.Command("rpt.pharmAttention", () => host.Report(PharmacyReports.Attention), Keys.None, "reports.view"),
                    host.Command("rpt.expiry", () => host.Report(ReportDefs.Expiry), Keys.None, "reports.view"),
                    host.Command("rpt.pharmRx", () => host.Report(PharmacyReports.Rx), Keys.None, "reports.view"),
                    host.Command("rpt.pharmControlled", () => host.Report(PharmacyReports.Controlled), Keys.None, "reports.view")));
            // With the module off, the whole group is both hidden and disabled, reports included.
            if (!host.ModuleOn("pharmacy"))
            {
                group.Visible = false;
                group.Enabled = false;
            }
            return new ToolStripItem[] { group };
        }

        public override IEnumerable<ToolStripItem> ToolbarButtons(MainForm host)
        {
            return new ToolStripItem[] { host.ToolCommand("tb.pharmacy", "sales", () => OpenScreen(host), Keys.None, "pharm.use") };
        }

        public override string ModuleOfCommand(string key)
        {
            // Keys not listed, "rpt.expiry" among them, fall to the default and return null.
            switch (key)
            {
                case "mnu.pharmacy":
                case "mnu.pharmacySetup":
                case "tb.pharmacy":
                case "rpt.pharmAttention":
                case "rpt.pharmRx":
                case "rpt.pharmControlled":
                    return "pharmacy";
                default: return null;
            }
        }

        /// <summary>
        /// A pharmacy favourite opens its own screen. If the module or the
        /// right isn't there, the fallback is a new sales invoice, gated by
        /// its own module and permission, so no right leaks.
        /// </summary>
        public override bool OpenWorkspace(MainForm host, string workspace)
        {
            // Returning false leaves other workspaces to other handlers; for "pharmacy" it returns
            // true even when neither branch opens anything.
            if (workspace != "pharmacy") return false;
            if (host.ModuleOn("pharmacy") && S.Can("pharm.use")) OpenScreen(host);
            else if (host.ModuleOn("sales") && S.Can(Perm.DocCreate("SI")))
                host.NewDoc("SI");
            return true;
        }

        /// <summary>
        /// The item card's extension seam: one button opening the item's drug
        /// card. Appended, never owning the card's Save.
        /// </summary>
        public override void ExtendItemCard(ItemsForm host, TableLayoutPanel fields, FlowLayoutPanel buttons)
        {
            Button b = Ui.Btn("btn.pharmCard", (_, __) => Ui.Run(() =>
            {
                Item item = host.CurrentItem;
                // An item that is unsaved (null, or Id 0) raises a BusinessException with the
                // save-first message instead of opening a card.
                if (item == null || item.Id == 0) throw new BusinessException(L.T("err.saveItemFirst"));
                using (DrugCardForm card = new DrugCardForm(item.Id)) card.ShowDialog(host);
            }), Keys.None);
            b.Name = "itemDrugCard";
            // Visibility is decided once, from the activity state at the moment the card is
            // extended.
            b.Visible = ActivityService.IsEnabled(S.Db, "pharmacy");
            buttons.Controls.Add(b);
            // Moves the button to index 3, or to the last slot when there are fewer controls: with
            // two existing buttons the count is 3, Min(3, 2) gives 2, so it lands last.
            buttons.Controls.SetChildIndex(b, Math.Min(3, buttons.Controls.Count - 1));
        }
    }

    /// <summary>Pharmacy reports, defined through the same defs the host uses.</summary>
    public static class PharmacyReports
    {
        /// <summary>
        /// Takes no parameters and returns the service's attention list.
        /// </summary>
        public static readonly ReportDef Attention = new ReportDef
        {
            Id = "pharmAttention", TitleKey = "rpt.pharmAttention", Params = RP.None,
            Run = (r, p) => new PharmacyService(AppState.Session).Attention()
        };

        /// <summary>
        /// Rx and Controlled both call RxRegister over a date range that defaults to the month,
        /// differing only in the final argument.
        /// </summary>
        public static readonly ReportDef Rx = new ReportDef
        {
            Id = "pharmRx", TitleKey = "rpt.pharmRx", Params = RP.Dates, MonthDefault = true,
            Run = (r, p) => new PharmacyService(AppState.Session).RxRegister(p.From, p.To, false)
        };

        public static readonly ReportDef Controlled = new ReportDef
        {
            Id = "pharmControlled", TitleKey = "rpt.pharmControlled", Params = RP.Dates, MonthDefault = true,
            Run = (r, p) => new PharmacyService(AppState.Session).RxRegister(p.From, p.To, true)
        };
    }
}
