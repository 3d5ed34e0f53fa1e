/*
 * Keeps the Recipes table, which maps each meal to the stock items it uses, their quantities and
 * their order, and derives costs and reports from it. Save replaces all of a meal's lines in one
 * transaction, in this order: lock the items, validate, check versions, delete, then insert.
 * Validate keeps recipes to a single level. Get returns each line with a display name and a unit
 * cost, and UnitCost and CostReport add up quantity × unit cost. IngredientMovement and
 * Consumption read StockMoves and count a move as recipe usage when it comes from an SI or SR
 * document and its document line is for a different item than the one moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Restaurant
{
    // =====================================================================
    //  الوصفات — أساس تكلفة كل الأطباق
    // ---------------------------------------------------------------------
    //  تكلفة كل سطر تُحسب من آخر متوسط تكلفة للمكوّن، وإلا فالتكلفة المعيارية.
    // =====================================================================
    public sealed class RecipeService
    {
        private readonly Session _s;
        private Db Db { get { return _s.Db; } }
        public RecipeService(Session s) { _s = s; }

        /// <summary>
        /// The module is on when the "recipes" activity is enabled. Save and every report check the
        /// same key with ActivityService.Require.
        /// </summary>
        public static bool Enabled(Db db) { return ActivityService.IsEnabled(db, "recipes"); }

        // مكوّنات طبق — (مكوّن، كمية) ← تُستخدم في بطاقة الصنف وفي التقارير
        internal static List<KeyValuePair<int, decimal>> Components(Db db, int itemId)
        {
            // Pairs come in SortNo order, then Id. Save numbers SortNo 1..n in list order, so this
            // gives back the order the lines were saved in.
            return db.Query<KeyValuePair<int, decimal>>(
                "SELECT ComponentId, Qty FROM Recipes WHERE ItemId=? ORDER BY SortNo, Id",
                delegate(System.Data.IDataRecord r) { return new KeyValuePair<int, decimal>(Db.I(r, "ComponentId"), Db.D(r, "Qty")); }, itemId);
        }

        internal static List<int> ComponentIds(Db db, IEnumerable<int> itemIds)
        {
            List<int> a = new List<int>();
            // Duplicate meal ids are queried only once. Component ids are merged in the order they
            // are first seen, and the Contains check drops repeats. An empty input gives an empty
            // list.
            foreach (int id in itemIds.Distinct())
                foreach (KeyValuePair<int, decimal> c in Components(db, id))
                    if (!a.Contains(c.Key)) a.Add(c.Key);
            return a;
        }

        public HashSet<int> Meals()
        {
            // The set of every item that has at least one recipe row, meaning every item that
            // counts as a meal.
            return new HashSet<int>(Db.Query<int>("SELECT DISTINCT ItemId FROM Recipes", delegate(System.Data.IDataRecord r) { return Db.I(r, "ItemId"); }));
        }

        public bool HasRecipe(int itemId)
        {
            return Db.ScalarInt("SELECT COUNT(*) FROM Recipes WHERE ItemId=?", itemId) > 0;
        }

        // مكوّنات طبق — مع بيانات العرض والسعر الحالي
        public List<RecipeLine> Get(int itemId)
        {
            // Needs items.view. The cost figures also need view.cost; without it each UnitCost
            // comes back as 0 and the call does not fail.
            _s.Demand("items.view");
            bool cost = _s.Can("view.cost");
            return Db.Query<RecipeLine>(
                "SELECT r.ComponentId, r.Qty, i.Code, i.NameAr, i.NameEn, i.AvgCost, i.StdCost, u.NameAr AS UAr, u.NameEn AS UEn " +
                "FROM (Recipes r INNER JOIN Items i ON i.Id=r.ComponentId) LEFT JOIN Units u ON u.Id=i.BaseUnitId WHERE r.ItemId=? ORDER BY r.SortNo, r.Id",
                delegate(System.Data.IDataRecord r)
                {
                    return new RecipeLine
                    {
                        ComponentId = Db.I(r, "ComponentId"), Qty = Db.D(r, "Qty"),
                        Code = Db.S(r, "Code"), Name = L.Arabic || Db.S(r, "NameEn") == "" ? Db.S(r, "NameAr") : Db.S(r, "NameEn"),
                        Unit = L.Arabic || Db.S(r, "UEn") == "" ? Db.S(r, "UAr") : Db.S(r, "UEn"),
                        UnitCost = cost ? (Db.D(r, "AvgCost") > 0 ? Db.D(r, "AvgCost") : Db.D(r, "StdCost")) : 0m
                    };
                }, itemId);
        }

        public void Save(int itemId, IList<RecipeLine> lines)
        {
            _s.Demand("items.edit");
            ActivityService.Require(Db, "recipes");
            // The meal is loaded before the transaction opens, so an unknown itemId is rejected
            // before any lock is taken.
            Item meal = new ItemService(_s).Get(itemId);
            if (meal == null) throw new BusinessException(L.T("err.notFound"));
            Db.InTransaction(delegate
            {
                // تسلسلي على الطبق وكل مكوّناته — فلا طفرة بين تحقق ووفرة من
                // نحوهما بتزامن
                new InventoryService(_s).LockItems(new[] { itemId }.Concat(lines.Select(delegate(RecipeLine x) { return x.ComponentId; })));
                // An empty list skips validation. The delete below then runs and nothing is
                // inserted, so saving no lines removes the meal's recipe.
                if (lines.Count > 0) Validate(itemId, meal, lines);
                // التحقق من صحة النسخة فوق كل شيء: غياب الطبق تحت التزامن لا يُترجم
                // إلى حذف مكوّنات مكتوبة لصنف آخر، واختفاء مكوّن يُبلّغ ببرنامج نظيف
                foreach (RecipeLine l in lines) LockService.AssertVersion(Db, "Items", l.ComponentId, l.Version);
                // All old lines are deleted, and the list is inserted again as the whole new
                // recipe. Lines are never updated one at a time.
                Db.Execute("DELETE FROM Recipes WHERE ItemId=?", itemId);
                int n = 0;
                foreach (RecipeLine l in lines)
                    Db.Insert("Recipes", new Row().Set("ItemId", itemId).Set("ComponentId", l.ComponentId).Set("Qty", Money.R4(l.Qty)).Set("SortNo", ++n));
                // The audit detail lists every line as "componentId×qty", joined with "; ".
                new AuditService(Db).Log(_s.User, "recipe", "Item", itemId, String.Join("; ", lines.Select(delegate(RecipeLine x) { return x.ComponentId + "×" + Money.Q(x.Qty); }).ToArray()));
            });
        }

        private void Validate(int itemId, Item meal, IList<RecipeLine> lines)
        {
            // طبق مُصنَّع يُستخدم داخل طبق آخر: ممنوع (بدون مستويات تكلفة متراكبة). اسم الطبق في الرسالة — رقم التعريف عديم المعنى لموظف المقصف
            if (Db.ScalarInt("SELECT COUNT(*) FROM Recipes WHERE ComponentId=?", itemId) > 0)
                throw new BusinessException(L.T("err.recipeIsComponent", meal.Name(L.Arabic)));
            // Records the ids already seen, so a component listed twice is caught when HashSet.Add
            // returns false.
            var seen = new HashSet<int>();
            foreach (RecipeLine l in lines)
            {
                // Each component is loaded through ItemService. The first failing rule ends
                // validation and throws a BusinessException.
                Item c = new ItemService(_s).Get(l.ComponentId);
                if (c == null) throw new BusinessException(L.T("err.notFound"));
                if (c.Id == itemId) throw new BusinessException(L.T("err.recipeSelf"));
                // Only items whose ItemType is "S" are accepted as components.
                if (c.ItemType != "S") throw new BusinessException(L.T("err.recipeNotStock", c.Name(L.Arabic)));
                if (HasRecipe(c.Id)) throw new BusinessException(L.T("err.recipeNested", c.Name(L.Arabic)));
                // A quantity of zero or less is rejected, naming the component.
                if (l.Qty <= 0) throw new BusinessException(L.T("err.recipeQty", c.Name(L.Arabic)));
                if (!seen.Add(c.Id)) throw new BusinessException(L.T("err.recipeDuplicate", c.Name(L.Arabic)));
            }
        }

        // تكلفة الطبق من آخر متوسط تكلفة لكل مكوّن
        public decimal UnitCost(int itemId)
        {
            // Needs view.cost. Get also needs items.view. The sum of Qty × UnitCost is rounded to
            // 4 decimals. Example: 0.2 × 30 + 2 × 0.5 = 7.
            _s.Demand("view.cost");
            return Money.R4(Get(itemId).Sum(delegate(RecipeLine l) { return l.Qty * l.UnitCost; }));
        }

        // =====================================================================
        //  تقرير تكلفة الأطباق وهامش الربح — يُشتقّ من الإدخال، لا يُخزَّن
        // =====================================================================
        public ReportResult CostReport()
        {
            // All three permissions are demanded, so the figures from Get are real costs and never
            // the 0 that Get shows without view.cost.
            _s.Demand("reports.view");
            _s.Demand("view.cost");   // التقرير كلّه عن التكلفة والأرباح
            _s.Demand("view.profit");
            ActivityService.Require(Db, "recipes");
            ReportResult r = new ReportResult { Title = L.T("rpt.recipeCost"), Subtitle = L.T("lbl.recipeCostNote") };
            r.Col(L.T("col.code"), ColKind.Text, .8f).Col(L.T("col.item"), ColKind.Text, 2.2f).Col(L.T("col.components"), ColKind.Int, .8f).Col(L.T("col.salePriceNet"), ColKind.Money, 1f).Col(L.T("col.cost"), ColKind.Money, 1f).Col(L.T("col.profit"), ColKind.Money, 1f).Col(L.T("col.marginPct"), ColKind.Money, .8f);
            // Meals are found from the recipe rows. Ids whose item no longer loads are dropped,
            // and the rest are sorted by Code. Each meal then runs its own Get query.
            List<int> ids = Db.Query<int>("SELECT DISTINCT ItemId FROM Recipes", delegate(System.Data.IDataRecord x) { return Db.I(x, "ItemId"); });
            ItemService items = new ItemService(_s);
            foreach (Item it in ids.Select(delegate(int id) { return items.Get(id); }).Where(delegate(Item x) { return x != null; }).OrderBy(delegate(Item x) { return x.Code; }))
            {
                List<RecipeLine> ls = Get(it.Id);
                // The cost here is rounded to 2 decimals, while UnitCost rounds to 4.
                decimal cost = Money.R2(ls.Sum(delegate(RecipeLine l) { return l.Qty * l.UnitCost; }));
                decimal sale = it.SalePrice, profit = sale - cost;
                // Margin % = profit × 100 / sale, rounded to 2 decimals. Example: sale 20 and cost
                // 12.5 give profit 7.5 and margin 37.5. A sale price of 0 shows a margin of 0,
                // which avoids dividing by zero.
                r.Add(RowLink.ToItem(it.Id), it.Code, it.Name(L.Arabic), ls.Count, sale, cost, profit, sale == 0 ? 0 : Money.R2(profit * 100 / sale));
            }
            return r;
        }

        // =====================================================================
        //  حركة المكوّنات — رصيد افتتاحي، وارد، مصروف للوصفات،
        //  عادمة، فرق جرد، رصيد إقفال
        //  العادمة = صافي مستندات AO، وفرق الجرد = صافي مستندات SC
        // =====================================================================
        public ReportResult IngredientMovement(DateTime from, DateTime to)
        {
            _s.Demand("reports.view");
            ActivityService.Require(Db, "recipes");
            // Landscape layout, because the report has eight columns.
            ReportResult r = new ReportResult { Title = L.T("rpt.ingredientMovement"), Subtitle = L.T("lbl.from") + " " + Money.Dt(from) + "  " + L.T("lbl.to") + " " + Money.Dt(to), Landscape = true };
            r.Col(L.T("col.code"), ColKind.Text, .8f).Col(L.T("col.item"), ColKind.Text, 2.2f).Col(L.T("col.opening"), ColKind.Qty, 1f).Col(L.T("col.received"), ColKind.Qty, 1f).Col(L.T("col.usedRecipes"), ColKind.Qty, 1f).Col(L.T("col.waste"), ColKind.Qty, 1f).Col(L.T("col.countDiff"), ColKind.Qty, 1f).Col(L.T("col.closing"), ColKind.Qty, 1f);
            // The only items listed are ones that appear as a component in at least one recipe.
            List<ComponentRow<int, string, string>> comps = Db.Query<ComponentRow<int, string, string>>(
                "SELECT DISTINCT i.Id, i.Code, i.NameAr, i.NameEn FROM Recipes r INNER JOIN Items i ON i.Id=r.ComponentId",
                delegate(System.Data.IDataRecord x) { return new ComponentRow<int, string, string>(Db.I(x, "Id"), Db.S(x, "Code"), L.Arabic || Db.S(x, "NameEn") == "" ? Db.S(x, "NameAr") : Db.S(x, "NameEn")); });
            // حركات المكوّنات في الفترة، مجمّعة بنوع المستند ووضع القيد:
            // (صنف، نوع)، (هل المستند لطبق غير المكوّن = جزء وصفة)، (وارد، منصرف)
            List<StockMoveRow<int, string, bool, decimal, decimal>> moves = Db.Query<StockMoveRow<int, string, bool, decimal, decimal>>(
                "SELECT m.ItemId, d.DocType, IIF(l.ItemId<>m.ItemId, 1, 0) AS Rec, SUM(m.QtyIn) AS QI, SUM(m.QtyOut) AS QO FROM (StockMoves m INNER JOIN Documents d ON d.Id=m.DocumentId) LEFT JOIN DocLines l ON l.Id=m.LineId " +
                "WHERE m.MoveDate>=? AND m.MoveDate<=? GROUP BY m.ItemId, d.DocType, IIF(l.ItemId<>m.ItemId, 1, 0)",
                delegate(System.Data.IDataRecord x) { return new StockMoveRow<int, string, bool, decimal, decimal>(Db.I(x, "ItemId"), Db.S(x, "DocType"), Db.I(x, "Rec") == 1, Db.D(x, "QI"), Db.D(x, "QO")); }, from.Date, to.Date);
            // Components are sorted by Code. Each one runs its own opening-balance query and then
            // filters the grouped moves in memory.
            foreach (var g in comps.OrderBy(delegate(ComponentRow<int, string, string> x) { return x.Code; }))
            {
                // Opening balance = net QtyIn − QtyOut of every move dated before the start date.
                decimal open = Db.ScalarDec("SELECT SUM(QtyIn-QtyOut) FROM StockMoves WHERE ItemId=? AND MoveDate<?", g.Id, from.Date);
                // The four period totals start at zero for each component.
                decimal rec = 0, used = 0, waste = 0, diff = 0;
                foreach (var m in moves.Where(delegate(StockMoveRow<int, string, bool, decimal, decimal> x) { return x.Item == g.Id; }))
                {
                    decimal net = m.In - m.Out;
                    // A recipe move from a sale or sale-return adds to used the opposite of its
                    // net. A sale with QtyOut 5 gives net −5 and used +5; a return with QtyIn 2
                    // gives used −2. The row is then done.
                    if (m.Rec && (m.T == "SI" || m.T == "SR")) { used -= net; continue; }
                    if (m.T == "AO") waste -= net;             // إخراجات العادمة
                    else if (m.T == "SC") diff += net;         // فرق الجرد
                    else rec += net;                           // وارد (شراء/إرجاع…)
                }
                // Closing = open + rec − used − waste + diff. For example, 10 + 8 − 5 − 1 + (−0.5)
                // = 11.5.
                r.Add(RowLink.ToItem(g.Id), g.Code, g.N, open, rec, used, waste, diff, open + rec - used - waste + diff);
            }
            // A fixed note line is added under the table.
            r.FooterLines.Add(L.T("lbl.ingredientNote"));
            return r;
        }

        // =====================================================================
        //  استهلاك المكوّنات — كم صُرف منها في المبيعات
        // =====================================================================
        public ReportResult Consumption(DateTime from, DateTime to)
        {
            _s.Demand("reports.view");
            ActivityService.Require(Db, "recipes");
            // The cost column and the totals row are added only for users with view.cost.
            // Quantities are shown either way.
            bool cost = _s.Can("view.cost");
            ReportResult r = new ReportResult { Title = L.T("rpt.recipeConsumption"), Subtitle = L.T("lbl.from") + " " + Money.Dt(from) + "  " + L.T("lbl.to") + " " + Money.Dt(to) };
            r.Col(L.T("col.code"), ColKind.Text, .8f).Col(L.T("col.item"), ColKind.Text, 2.4f).Col(L.T("col.qty"), ColKind.Qty, 1f);
            if (cost) r.Col(L.T("col.cost"), ColKind.Money, 1f);
            // الاستهلاك = صافي قيود بيع السطور حارجة المكوّنات (منصرف − مرتجع)
            List<ConsumptionRow<int, string, string, decimal, decimal>> rows = Db.Query<ConsumptionRow<int, string, string, decimal, decimal>>(
                "SELECT m.ItemId, i.Code, i.NameAr, i.NameEn, SUM(m.QtyOut-m.QtyIn) AS Q, SUM(IIF(m.QtyOut>0,m.CostAmount,-m.CostAmount)) AS C " +
                "FROM ((StockMoves m INNER JOIN DocLines l ON l.Id=m.LineId) INNER JOIN Documents d ON d.Id=m.DocumentId) INNER JOIN Items i ON i.Id=m.ItemId " +
                "WHERE (d.DocType='SI' OR d.DocType='SR') AND l.ItemId<>m.ItemId AND m.MoveDate>=? AND m.MoveDate<=? GROUP BY m.ItemId, i.Code, i.NameAr, i.NameEn ORDER BY i.Code",
                delegate(System.Data.IDataRecord x) { return new ConsumptionRow<int, string, string, decimal, decimal>(Db.I(x, "ItemId"), Db.S(x, "Code"), L.Arabic || Db.S(x, "NameEn") == "" ? Db.S(x, "NameAr") : Db.S(x, "NameEn"), Db.D(x, "Q"), Db.D(x, "C")); }, from.Date, to.Date);
            // Components whose quantity and cost both net to zero, for example sales fully
            // returned, are left out.
            foreach (var g in rows.Where(delegate(ConsumptionRow<int, string, string, decimal, decimal> x) { return x.Q != 0 || x.C != 0; }))
            {
                // The values passed must match the columns above: four without cost, five with it.
                if (cost) r.Add(RowLink.ToItem(g.Id), g.Code, g.N, g.Q, g.C);
                else r.Add(RowLink.ToItem(g.Id), g.Code, g.N, g.Q);
            }
            // The totals row has one cell per column, and only the cost cell is filled. Rows left
            // out above add 0 to this sum, so it matches the rows shown.
            if (cost) r.Totals = new object[] { L.T("lbl.total"), null, null, rows.Sum(delegate(ConsumptionRow<int, string, string, decimal, decimal> x) { return x.C; }) };
            return r;
        }
    }
}
