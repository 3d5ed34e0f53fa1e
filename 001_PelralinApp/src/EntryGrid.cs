/*
 * Makes Enter (without Ctrl or Alt) move to the next visible, editable cell across and then down,
 * instead of the grid's default behaviour. Callers can also intercept keys while a cell is being
 * edited. MoveNext commits any open edit, then scans forward and raises LastCellPassed when it
 * runs past the last row.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Pelralin.App
{
	/// <summary>
	/// عدّلة عرض البيانات في مُدخل السجلات
	/// </summary>
	public class EntryGrid : DataGridView
	{
		/// <summary>
		/// Consulted only while a cell is in edit mode; returning true marks the key handled so the
		/// grid skips it.
		/// </summary>
		public Func<Keys, bool> EditKeyHandler;
	
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if(IsCurrentCellInEditMode && EditKeyHandler != null && EditKeyHandler(keyData))
				return true;
			
			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override bool ProcessDialogKey(Keys keyData)
		{
			// Shift+Enter still counts; only Ctrl or Alt combinations fall through.
			if((keyData & Keys.KeyCode) == Keys.Enter && (keyData & (Keys.Control | Keys.Alt)) == 0)
			{
				MoveNext();
				return true;
			}
			else
				return base.ProcessDialogKey(keyData);
		}

		protected override bool ProcessDataGridViewKey(KeyEventArgs e)
		{
			if(e.KeyCode == Keys.Enter && !e.Control && !e.Alt)
			{
				MoveNext();
				return true;
			}
			else
				return base.ProcessDataGridViewKey(e);
		}

        EventHandler clc;

        public event EventHandler LastCellPassed
        {
            add { clc += value; }
            remove { clc -= value; }
        }


        public void MoveNext()
		{
			if(CurrentCell == null) return;
			if(IsCurrentCellInEditMode) EndEdit();

			int r = CurrentCell.RowIndex;
			int c = CurrentCell.ColumnIndex;
			// The scan is capped at two rows' worth of cells; e.g. with 3 columns starting at
			// (0,2), it checks (1,0) through (2,2), then gives up without moving.
			for(int i = 0; i < Columns.Count * 2; i++)
			{
				c++;
				if(c >= Columns.Count)
				{
					c = 0;  r++;
				}
				
				// Running past the last row raises LastCellPassed and leaves the current cell
				// unchanged.
				if(r >= Rows.Count)
				{
                    if (clc != null) 
                        clc(this, EventArgs.Empty);
					return;
				}

				DataGridViewCell next = Rows[r].Cells[c];
				if(next.Visible && !next.ReadOnly && !Columns[c].ReadOnly)
				{
					CurrentCell = next;
					return;
				}
            }
        }
    }
}
