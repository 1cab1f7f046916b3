/*
 * Shows conflicting values in a four-column grid, with three read-only text columns and a check
 * box column ticked on every row, and reads the ticks back through KeepStored. Callers pass each
 * row as an array of at least three strings; fewer throws while filling the grid. After ShowDialog
 * returns OK, the caller maps each KeepStored entry back to its row. The window changes no values
 * itself.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElbeZo_Office_Plugin_Library.UI.Dialogs.Conflicts
{
    /// <summary>Lists fields whose document value differs from the stored one; per row the user keeps the stored
    /// value (ticked, the default) or the document's.</summary>
    public class ConflictWindow : Form
    {
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };

        /// <param name="rows">field, document value, stored value</param>
        public ConflictWindow(string title, IEnumerable<string[]> rows)
        {
            Text = title;
            Size = new Size(640, 360);
            StartPosition = FormStartPosition.CenterScreen;
            _grid.Columns.Add("Field", "Field");
            _grid.Columns.Add("Document", "Document value");
            _grid.Columns.Add("Stored", "Stored value");
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "KeepStored", HeaderText = "Keep stored value" });
            // Only the first three columns are locked; the check box column stays editable.
            for (var i = 0; i < 3; i++)
            {
                _grid.Columns[i].ReadOnly = true;
            }
            foreach (var row in rows)
            {
                _grid.Rows.Add(row[0], row[1], row[2], true);
            }

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(4) };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            // The grid fills the space the bottom button panel leaves.
            Controls.Add(_grid);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>Per row, in the given order: true when the stored value is kept.</summary>
        public bool[] KeepStored
        {
            get
            {
                // Commits a check box still in edit, so a tick just clicked is in the cell value
                // before it is read.
                _grid.EndEdit();
                // true.Equals gives false for an unticked or null cell instead of throwing on a
                // cast.
                return _grid.Rows.Cast<DataGridViewRow>().Select(r => true.Equals(r.Cells["KeepStored"].Value)).ToArray();
            }
        }
    }
}
