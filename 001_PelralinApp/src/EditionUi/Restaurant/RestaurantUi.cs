/*
 * Plugs the restaurant edition into the shared main window by overriding the hooks of an edition
 * module base: menus, a toolbar button, workspace opening, item-card extras and item load/save.
 * Every command is built through the host with a permission key, and ModuleOfCommand ties command
 * keys to the activity module that governs them. The item card gains an add-on checkbox and a
 * recipe button; the checkbox is later found again by its control name, so its value can pass
 * between the control and the Item. The report definitions at the end are static, and each Run
 * delegate builds a new service on the current session.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Restaurant;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Restaurant {
    /// <summary>Everything the restaurant edition adds to the generic shell in one place.</summary>
    public sealed class RestaurantUi : AppEditionModule {
        public override string EditionId { get { return "restaurant"; } }
        /// <summary>
        /// Reads AppState.Session on every access, so each use sees whatever session is current at
        /// that moment rather than one captured earlier.
        /// </summary>
        static Session S { get { return AppState.Session; } }

        public static void OpenScreen(MainForm host) { host.Open("restaurant", () => new RestaurantForm()); }

        /// <summary>
        /// Builds a single top-level group whose children include commands that ModuleOfCommand
        /// assigns to kitchen-routing and recipes, yet the whole group's visibility depends only on
        /// touch-pos.
        /// </summary>
        public override IEnumerable<ToolStripItem> Menus(MainForm host) {
            var menu = host.CommandGroup("mnu.restaurantMenu",
                host.Command("mnu.restaurant", () => OpenScreen(host), Keys.Control | Keys.R, "rest.use"),
                host.Command("mnu.reservations", () => host.Open("restReservations", () => new ReservationsForm()),
                    Keys.None, "rest.use"),
                host.Command("mnu.restSetup", () => host.Open("restSetup", () => new RestaurantSetupForm()),
                    Keys.None, "masters.view"),
                host.Command("mnu.kitchenWaste", () => {
                    // The modal dialog is disposed by the using block. A document opens only when
                    // the dialog returns OK and reports a positive CreatedId, so a result of 0
                    // opens nothing.
                    using (var f = new WasteForm()) {
                        if (f.ShowDialog(host) == DialogResult.OK && f.CreatedId > 0) host.OpenDoc(f.CreatedId);
                    }
                }, Keys.None, Perm.DocCreate("AO")),
                new ToolStripSeparator(),
                host.CommandGroup("mnu.restReports",
                    host.Command("rpt.restByType", () => host.Report(RestaurantReports.ByType), Keys.None, "reports.view"),
                    host.Command("rpt.restByWaiter", () => host.Report(RestaurantReports.ByWaiter), Keys.None, "reports.view"),
                    host.Command("rpt.restDelivery", () => host.Report(RestaurantReports.Delivery), Keys.None, "reports.view"),
                    host.Command("rpt.restVoids", () => host.Report(RestaurantReports.Voids), Keys.None, "audit.view"),
                    host.Command("rpt.restKitchen", () => host.Report(RestaurantReports.Kitchen), Keys.None, "reports.view"),
                    host.Command("rpt.recipeCost", () => host.Report(RestaurantReports.RecipeCost), Keys.None, "view.profit"),
                    host.Command("rpt.recipeConsumption", () => host.Report(RestaurantReports.RecipeConsumption), Keys.None, "reports.view"),
                    host.Command("rpt.ingredientMovement", () => host.Report(RestaurantReports.IngredientMovement), Keys.None, "reports.view")));
            // Hiding alone would still leave the Ctrl+R shortcut reachable, so the group is also
            // disabled.
            if (!host.ModuleOn("touch-pos")) { menu.Visible = false; menu.Enabled = false; }
            return new[] { menu };
        }

        public override IEnumerable<ToolStripItem> ToolbarButtons(MainForm host) {
            return new ToolStripItem[] { host.ToolCommand("tb.restaurant", "sales", () => OpenScreen(host),
                    Keys.Control | Keys.R, "rest.use") };
        }

        /// <summary>
        /// The keys here must match the ones passed to host.Command and host.ToolCommand above, so
        /// a new command needs a matching case. Keys not owned by this edition return null.
        /// </summary>
        public override string ModuleOfCommand(string key) {
            switch (key) {
                case "mnu.restaurant": case "mnu.restSetup": case "tb.restaurant": case "mnu.reservations":
                case "rpt.restByType": case "rpt.restByWaiter": case "rpt.restDelivery": case "rpt.restVoids":
                    return "touch-pos";
                case "mnu.kitchenWaste": case "rpt.restKitchen": return "kitchen-routing";
                case "rpt.recipeCost": case "rpt.recipeConsumption": case "rpt.ingredientMovement": return "recipes";
                default: return null;
            }
        }

        /// <summary>
        /// Returns true for the "restaurant" workspace even when neither branch opens anything, for
        /// example when touch-pos is off and the user lacks the SI create permission.
        /// </summary>
        public override bool OpenWorkspace(MainForm host, string workspace) {
            if (workspace != "restaurant") return false;
            // Prefers the touch screen. If that screen is unavailable, it falls back to a new "SI"
            // document when the sales module and its permission allow it.
            if (host.ModuleOn("touch-pos") && S.Can("rest.use")) OpenScreen(host);
            else if (host.ModuleOn("sales") && S.Can(Perm.DocCreate("SI"))) host.NewDoc("SI");
            return true;
        }

        public override void ExtendItemCard(ItemsForm host, TableLayoutPanel fields, FlowLayoutPanel buttons) {
            if (ActivityService.IsEnabled(S.Db, "touch-pos")) {
                // The blank Label takes the next table cell first, so the checkbox lands in the
                // cell that follows it.
                fields.Controls.Add(new Label());
                // ItemLoaded and ItemSaving locate the checkbox through AddonBox by the name
                // "itemIsAddon", so renaming it silently disconnects the IsAddon flag.
                fields.Controls.Add(new CheckBox { Text = L.T("lbl.isAddon"), AutoSize = true, Name = "itemIsAddon" });
            }
            var recipeBtn = Ui.Btn("btn.recipe", (s, e) => Ui.Run(() => {
                var it = host.CurrentItem;
                // A new, unsaved item has no row yet (Id 0), so no recipe can be attached to it.
                // The exception is raised inside Ui.Run's delegate.
                if (it == null || it.Id == 0) throw new BusinessException(L.T("err.saveItemFirst"));
                using (var f = new RecipeForm(it.Id)) f.ShowDialog(host);
            }), Keys.None);
            recipeBtn.Name = "itemRecipe";
            // The button is always added but only shown when recipes is enabled, which keeps the
            // button positions stable.
            recipeBtn.Visible = ActivityService.IsEnabled(S.Db, "recipes");
            buttons.Controls.Add(recipeBtn);
            // Count already includes recipeBtn, so the index is at least 0. With five buttons,
            // Min(3, 4) puts it fourth; with two buttons, Min(3, 1) leaves it last.
            buttons.Controls.SetChildIndex(recipeBtn, Math.Min(3, buttons.Controls.Count - 1));
        }

        static CheckBox AddonBox(ItemsForm host) {
            // Searches all descendants and takes the first match. The result is null when
            // touch-pos was off while the card was built, because the checkbox was never added.
            Control[] f = host.Controls.Find("itemIsAddon", true);
            return f.Length > 0 ? (CheckBox)f[0] : null;
        }
        public override void ItemLoaded(ItemsForm host, Item it) { CheckBox b = AddonBox(host); if (b != null) b.Checked = it.IsAddon; }
        /// <summary>
        /// When the box is absent, the item's existing IsAddon value is left unchanged.
        /// </summary>
        public override void ItemSaving(ItemsForm host, Item it) { CheckBox b = AddonBox(host); if (b != null) it.IsAddon = b.Checked; }
    }

    /// <summary>The restaurant edition's own reports.</summary>
    public static class RestaurantReports {
        /// <summary>
        /// Every date-range report sets MonthDefault. Run ignores its first argument and reads only
        /// the From and To values from the parameters.
        /// </summary>
        public static readonly ReportDef ByType = new ReportDef { Id = "restType", TitleKey = "rpt.restByType", Params = RP.Dates,
            Run = (r, p) => new RestaurantService(AppState.Session).SalesByOrderType(p.From, p.To), MonthDefault = true };
        public static readonly ReportDef ByWaiter = new ReportDef { Id = "restWaiter", TitleKey = "rpt.restByWaiter", Params = RP.Dates,
            Run = (r, p) => new RestaurantService(AppState.Session).SalesByWaiter(p.From, p.To), MonthDefault = true };
        public static readonly ReportDef Delivery = new ReportDef { Id = "restDelivery", TitleKey = "rpt.restDelivery", Params = RP.Dates,
            Run = (r, p) => new RestaurantService(AppState.Session).DeliveryByDriver(p.From, p.To), MonthDefault = true };
        public static readonly ReportDef Voids = new ReportDef { Id = "restVoids", TitleKey = "rpt.restVoids", Params = RP.Dates,
            Run = (r, p) => new RestaurantService(AppState.Session).KitchenVoids(p.From, p.To), MonthDefault = true };
        public static readonly ReportDef Kitchen = new ReportDef { Id = "restKitchen", TitleKey = "rpt.restKitchen", Params = RP.Dates,
            Run = (r, p) => new RestaurantService(AppState.Session).KitchenReport(p.From, p.To), MonthDefault = true };
        /// <summary>
        /// Has no parameters and no month default, because the cost report covers all recipes as
        /// they currently stand.
        /// </summary>
        public static readonly ReportDef RecipeCost = new ReportDef { Id = "recipeCost", TitleKey = "rpt.recipeCost", Params = RP.None,
            Run = (r, p) => new RecipeService(AppState.Session).CostReport() };
        public static readonly ReportDef RecipeConsumption = new ReportDef { Id = "recipeUse", TitleKey = "rpt.recipeConsumption", Params = RP.Dates,
            Run = (r, p) => new RecipeService(AppState.Session).Consumption(p.From, p.To), MonthDefault = true };
        public static readonly ReportDef IngredientMovement = new ReportDef { Id = "ingredients", TitleKey = "rpt.ingredientMovement", Params = RP.Dates,
            Run = (r, p) => new RecipeService(AppState.Session).IngredientMovement(p.From, p.To), MonthDefault = true };
    }
}
