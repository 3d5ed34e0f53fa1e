/*
 * Edits the component list of one menu item in a grid whose only editable column is quantity, and
 * saves it through RecipeService. Each grid row carries its RecipeLine in Tag. Lines() copies the
 * typed quantities back into those same objects, and both Recalc and SaveRecipe read through it,
 * so the tags are the state that the summary and the save share. Cost columns and the cost summary
 * appear only with the view.cost right, and the profit part only with view.profit as well.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Restaurant;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Restaurant
{
    /// <summary>Recipe of a menu meal: a list of components with quantities. Adding a component only
    /// offers items that are not themselves recipes.</summary>
    public sealed class RecipeForm : Form
    {
        /// <summary>
        /// Read on every access, so the form uses whatever session AppState holds at that moment.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        private readonly Item _meal;
        private readonly DataGridView _grid;
        private readonly Label _summary = new Label
        {
            AutoSize = true,
            Font = Ui.BoldFont,
            Padding = new Padding(6),
            Name = "recipeSummary",
            UseMnemonic = false
        };
        /// <summary>
        /// Fixed at construction: whether cost columns exist at all; the row layout in AddRow and
        /// every cost cell access depend on it.
        /// </summary>
        private readonly bool _cost;
        /// <summary>
        /// Profit needs cost as well, so _profit true implies _cost true.
        /// </summary>
        private readonly bool _profit;

        public RecipeForm(int mealId)
        {
            Ui.Prepare(this, "frm.recipe");
            // Access checks run before the meal is loaded or any control is created.
            S.Demand("items.view");
            ActivityService.Require(S.Db, "recipes");
            _meal = new ItemService(S).Get(mealId);
            // A missing meal stops construction with a not-found error rather than leaving _meal
            // null for later handlers.
            if (_meal == null) throw new BusinessException(L.T("err.notFound"));
            _cost = S.Can("view.cost");
            _profit = _cost && S.Can("view.profit");

            Name = "recipeForm";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            _grid = Ui.Grid();
            _grid.Name = "recipeGrid";
            _grid.ReadOnly = false;
            // Rows come only from loading or AddComponentId, never from a blank new-row line, so
            // every row has a RecipeLine tag to cast.
            _grid.AllowUserToAddRows = false;
            _grid.Columns.Add(Ui.Col("code", "col.code", 0.8f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("item", "col.item", 2.4f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("unit", "col.unit", 0.9f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("qty", "col.recipeQty", 1.0f, ColKind.Qty, false));
            if (_cost)
            {
                _grid.Columns.Add(Ui.Col("uc", "col.unitCost", 1.0f, ColKind.Money, true));
                _grid.Columns.Add(Ui.Col("cost", "col.cost", 1.0f, ColKind.Money, true));
            }
            // Finishing a cell edit recomputes costs and the summary from the edited quantity.
            _grid.CellEndEdit += delegate { Ui.Run(Recalc); };

            bool edit = S.Can("items.edit");
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
            Button add = Ui.Btn("btn.addComponent", delegate { Ui.Run(AddComponent); });
            add.Enabled = edit;
            add.Name = "addComponent";
            Button remove = Ui.Btn("btn.removeComponent", delegate
            {
                Ui.Run(delegate
                {
                    int r = Ui.SelectedRow(_grid);
                    // Removal only changes the grid; nothing is stored until SaveRecipe.
                    if (r >= 0) { _grid.Rows.RemoveAt(r); Recalc(); }
                });
            });
            remove.Enabled = edit;
            Button save = Ui.Btn("btn.save", delegate { Ui.Run(SaveRecipe); });
            save.Enabled = edit;
            save.Font = Ui.BoldFont;
            save.Name = "saveRecipe";
            bar.Controls.AddRange(new Control[]
            {
                save, add, remove,
                Ui.Btn("btn.close", delegate { Close(); })
            });

            Label hint = new Label
            {
                Text = L.T("lbl.recipeHint", _meal.Name(L.Arabic)),
                AutoSize = true,
                MaximumSize = new Size(Ui.Px(760), 0),
                ForeColor = Color.DimGray,
                Padding = new Padding(6),
                Dock = DockStyle.Top,
                UseMnemonic = false
            };
            // WinForms docks controls in reverse order of adding, so the header, added last, takes
            // the top edge above the hint, and the bar sits below the summary.
            Controls.Add(_grid);
            Controls.Add(_summary);
            Controls.Add(hint);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.recipe") + " — " + _meal.Name(L.Arabic)));
            _summary.Dock = DockStyle.Bottom;
            Size = new Size(Ui.Px(820), Ui.Px(560));

            Load += delegate
            {
                Ui.Run(delegate
                {
                    // Existing lines are loaded once the form shows; Recalc then fills the cost
                    // cells and the summary.
                    foreach (RecipeLine l in new RecipeService(S).Get(_meal.Id)) AddRow(l);
                    Recalc();
                });
            };
        }

        private void AddRow(RecipeLine l)
        {
            // The value count must match the columns: six with costs shown, four without.
            int index = _cost
                ? _grid.Rows.Add(l.Code, l.Name, l.Unit, l.Qty, l.UnitCost, l.Cost)
                : _grid.Rows.Add(l.Code, l.Name, l.Unit, l.Qty);
            _grid.Rows[index].Tag = l;
            // Only the qty cell stays editable; the grid is set editable just for this column.
            foreach (DataGridViewCell c in _grid.Rows[index].Cells) c.ReadOnly = c.OwningColumn.Name != "qty";
        }

        /// <summary>Components offered: type "S" items other than this meal that are not menu
        /// meals themselves.</summary>
        public void AddComponent()
        {
            // Items that already have a recipe are excluded along with the meal itself, so a
            // component is never another recipe or the meal itself.
            HashSet<int> meals = new RecipeService(S).Meals();
            List<Item> items = new ItemService(S).List(true).Where(delegate(Item i)
            {
                return i.ItemType == "S" && i.Id != _meal.Id && !meals.Contains(i.Id);
            }).ToList();
            List<object[]> rows = items.Select(delegate(Item i) { return new object[] { i.Id, i.Code, i.Name(L.Arabic) }; }).ToList();
            // Each row's first value is the id Pick returns; a result of 0 is treated as nothing
            // chosen.
            int id = LookupDialog.Pick(this, L.T("btn.addComponent"), new string[] { "col.code", "col.item" },
                new ColKind[2], rows, "");
            if (id == 0) return;
            AddComponentId(id);
        }

        /// <summary>Adds a component by id; a component already in the recipe is rejected.</summary>
        public void AddComponentId(int id)
        {
            // Duplicates are found by component id across the rows' tags, and the error names the
            // item already in the grid.
            foreach (DataGridViewRow r in _grid.Rows)
                if (((RecipeLine)r.Tag).ComponentId == id)
                    throw new BusinessException(L.T("err.recipeDuplicate", r.Cells["item"].Value));
            Item it = new ItemService(S).Get(id);
            // The unit shown is the item's base unit; if none of its units match, the cell stays
            // empty.
            ItemUnit unit = it.Units.FirstOrDefault(delegate(ItemUnit x) { return x.UnitId == it.BaseUnitId; });
            AddRow(new RecipeLine
            {
                ComponentId = id,
                Code = it.Code,
                Name = it.Name(L.Arabic),
                Unit = unit == null ? "" : unit.UnitName,
                Qty = 1,
                UnitCost = _cost ? (it.AvgCost > 0 ? it.AvgCost : it.StdCost) : 0
            });
            Recalc();
        }

        /// <summary>Sets one row's quantity.</summary>
        public void SetQty(int row, decimal qty)
        {
            // Writing the cell directly raises no edit event, so Recalc is called here instead of
            // through CellEndEdit.
            _grid.Rows[row].Cells["qty"].Value = qty;
            Recalc();
        }

        /// <summary>The grid as domain lines.</summary>
        private List<RecipeLine> Lines()
        {
            List<RecipeLine> lines = new List<RecipeLine>();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                RecipeLine l = (RecipeLine)r.Tag;
                // Writes the parsed quantity back into the tagged line itself, so after this call
                // the tags hold the grid's current quantities.
                l.Qty = Ui.ParseDec(Convert.ToString(r.Cells["qty"].Value));
                lines.Add(l);
            }
            return lines;
        }

        private void Recalc()
        {
            List<RecipeLine> lines = Lines();
            // Lines() has just refreshed each tag's Qty, so the Cost read here reflects the edited
            // quantity.
            if (_cost)
                foreach (DataGridViewRow r in _grid.Rows)
                    r.Cells["cost"].Value = ((RecipeLine)r.Tag).Cost;
            if (!_cost)
            {
                _summary.Text = L.T("lbl.recipeComponents", lines.Count);
                return;
            }
            // Rounded after summing: 2 × 3.50 plus 0.5 × 4.00 gives 9.00.
            decimal cost = Money.R2(lines.Sum(delegate(RecipeLine x) { return x.Qty * x.UnitCost; }));
            decimal price = _meal.SalePrice;
            // Each number is wrapped in U+200E left-to-right marks so it keeps its order inside
            // right-to-left text. The margin is profit over price: price 12.00 and cost 9.00 give
            // 3.00 and 25%. A zero price shows 0 instead of dividing by zero.
            _summary.Text = L.T("lbl.recipeCostLine", "\u200E" + Money.F(cost) + "\u200E")
                            + (_profit ? "     " + L.T("lbl.recipeProfitLine",
                                "\u200E" + Money.F(price) + "\u200E",
                                "\u200E" + Money.F(price - cost) + "\u200E",
                                "\u200E" + (price == 0 ? "0" : Money.F(Money.R2((price - cost) * 100 / price))) + "%\u200E")
                              : "");
        }

        public void SaveRecipe()
        {
            // Commits a quantity still being typed so Lines() reads it rather than the old value.
            _grid.EndEdit();
            new RecipeService(S).Save(_meal.Id, Lines());
            // Refreshes costs and the summary from the lines just passed to the save.
            Recalc();
            Ui.Info(L.T("msg.recipeSaved", _meal.Name(L.Arabic)));
        }
    }
}
