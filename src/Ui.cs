/*
 * Shared WinForms helpers for the dark theme: a font factory, labels, flat buttons, grids that
 * grow one row at a time, and one-row strips of weighted columns, plus a color palette. Dialogs
 * call FormStyle first, then stack controls with Row on a Grid, often placing Strip rows inside
 * it.
 */
using System.Windows.Forms;
using System.Drawing;

namespace SlideStudio;

public static class Ui
{
    /// <summary>
    /// Each call creates a new Font instance.
    /// </summary>
    public static System.Drawing.Font Font(float size = 9.5f, bool bold = false) => new("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
    public static Label Label(string text, float size = 9.5f, bool bold = false, Color? color = null) => new() { Text = text, Font = Font(size, bold), ForeColor = color ?? Text, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
    public static Button Button(string text, Action action, bool accent = false)
    {
        var b = new Button { Text = text, Font = Font(9, true), BackColor = accent ? Mint : Field, ForeColor = accent ? Dark : Text, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Dock = DockStyle.Fill, Margin = new Padding(3), TabStop = true };
        b.FlatAppearance.BorderSize = 0; b.Click += (_, _) => action(); return b;
    }
    public static TableLayoutPanel Grid(int cols = 1) => new() { ColumnCount = cols, RowCount = 0, Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, GrowStyle = TableLayoutPanelGrowStyle.AddRows };
    /// <summary>
    /// Each call appends a row and places the control in column 0. A height of 0 gives a Percent
    /// 100 row that shares the leftover height with any other such rows.
    /// </summary>
    public static void Row(TableLayoutPanel grid, Control c, int height = 0, int span = 1)
    { var i = grid.RowCount++; grid.RowStyles.Add(height == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height)); grid.Controls.Add(c, 0, i); if (span > 1) grid.SetColumnSpan(c, span); }
    /// <summary>
    /// A weight of 0 gives a Percent 100 column that shares the leftover width; any other weight is
    /// a fixed pixel width. For example, a 0 spacer with 80 and 112 buttons leaves the spacer the
    /// strip width minus 192.
    /// </summary>
    public static TableLayoutPanel Strip(params (Control Control, float Weight)[] items)
    {
        var grid = Grid(items.Length); grid.RowCount = 1; grid.RowStyles.Add(new(SizeType.Percent, 100));
        for (var i = 0; i < items.Length; i++) { grid.ColumnStyles.Add(items[i].Weight == 0 ? new(SizeType.Percent, 100) : new(SizeType.Absolute, items[i].Weight)); grid.Controls.Add(items[i].Control, i, 0); }
        return grid;
    }
    public static void FormStyle(Form f) { f.BackColor = Panel; f.ForeColor = Text; f.Font = Font(); f.StartPosition = FormStartPosition.CenterParent; f.AutoScaleMode = AutoScaleMode.Dpi; }
    /// <summary>
    /// These colors are static and not read-only, so reassigning one only affects controls styled
    /// afterward.
    /// </summary>
    public static System.Drawing.Color Dark = Color.FromArgb(28, 33, 34), Panel = Color.FromArgb(36, 42, 43), Field = Color.FromArgb(50, 58, 58), Workspace = Color.FromArgb(31, 36, 38), Text = Color.FromArgb(236, 240, 236), Muted = Color.FromArgb(167, 181, 173), Mint = Color.FromArgb(164, 229, 193);
}
