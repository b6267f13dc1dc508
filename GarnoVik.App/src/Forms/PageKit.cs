/*
 * Shared helpers for the form pages: lenient readers that turn JSON tokens into numbers, strings
 * and flags without throwing, formatters for money, quantities and timestamp strings, and builders
 * for DPI-scaled header bars, caption labels, inputs, combos and data grids. The readers fall back
 * to 0, an empty string or false on missing or odd input, so pages can bind server rows directly.
 * The grid helpers work on grids whose columns were made by Grid, and AddRow, Right and Tint use
 * those columns by position.
 */
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace GarnoVik.App.Forms {
    internal static class PageKit {
        /// <summary>
        /// Objects, arrays and null yield 0; any other token is parsed from its string form with
        /// the current culture, so a JSON string "12.5" reads as 12.5 and text that doesn't parse
        /// reads as 0.
        /// </summary>
        internal static double Num(JToken t) {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Object || t.Type == JTokenType.Array) {
                return 0;
            }
            double d;
            return double.TryParse(t.ToString(), out d) ? d : 0;
        }

        internal static long Lng(JToken t) {
            // Math.Round's default rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            return (long) System.Math.Round(Num(t));
        }

        internal static int Int(JToken t) {
            // Same to-even rounding as Lng; 7.6 becomes 8.
            return (int) System.Math.Round(Num(t));
        }

    /// <summary>
    /// A missing key and a JSON null both give an empty string, never null.
    /// </summary>
    internal static string Str(JToken t, string key) {
            if (t == null) {
                return "";
            }
            JToken v = t[key];
            return v == null || v.Type == JTokenType.Null ? "" : v.ToString();
        }

    internal static bool Flag(JToken t, string key) {
            if (t == null) {
                return false;
            }
            JToken v = t[key];
            if (v == null || v.Type == JTokenType.Null) {
                return false;
            }
            // Real booleans are cast; anything else is true only when its trimmed text is "1" or
            // "true" in any letter case, so "yes" or "0" read as false.
            if (v.Type == JTokenType.Boolean) {
                return (bool) v;
            }
            string s = v.ToString().Trim();
            return s == "1" || s.Equals("true", System.StringComparison.OrdinalIgnoreCase);
        }

        internal static string Money(double v) {
            // Always two decimals: 3 formats as 3.00.
            return v.ToString("0.00");
        }

        internal static string Qty(double v) {
            // Up to two decimals with trailing zeros dropped: 2 gives 2, 2.5 gives 2.5, 1.236
            // gives 1.24.
            return v.ToString("0.##");
        }

        internal static string ShortTime(string iso) {
            // Strings under 16 characters come back unchanged; for a yyyy-MM-dd HH:mm:ss style
            // string, characters 5 to 15 give MM-dd HH:mm, keeping whatever separator sits at
            // index 10.
            if (string.IsNullOrEmpty(iso) || iso.Length < 16) {
                return iso ?? "";
            }
            return iso.Substring(5, 11);
        }

        internal static string Hm(string iso) {
            // Characters 11 to 15 are the HH:mm part of a yyyy-MM-dd HH:mm string.
            if (string.IsNullOrEmpty(iso) || iso.Length < 16) {
                return iso ?? "";
            }
            return iso.Substring(11, 5);
        }

        internal static string Today() {
            return System.DateTime.Now.ToString("yyyy-MM-dd");
        }

        internal static bool TryDate(string text, out string value) {
            // Blank input succeeds with an empty value; parsable text is rewritten as yyyy-MM-dd;
            // unparsable text returns false and leaves value as the trimmed text.
            value = (text ?? "").Trim();
            if (value.Length == 0) {
                return true;
            }
            System.DateTime d;
            if (!System.DateTime.TryParse(value, out d)) {
                return false;
            }
            value = d.ToString("yyyy-MM-dd");
            return true;
        }

        internal static Panel Bar(int height = 52) {
            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = UiKit.Dpi(height);
            bar.BackColor = UiKit.CardBg;
            // The divider is drawn on the bar's last pixel row, using its size at paint time.
            bar.Paint += (s, e) => {
                using (System.Drawing.Pen p = new System.Drawing.Pen(UiKit.Divider)) {
                    e.Graphics.DrawLine(p, 0, bar.Height - 1, bar.Width, bar.Height - 1);
                }
            };
            return bar;
        }

        internal static int CapTextWidth(string text) {
            // Measured in the 9pt caption font, plus a scaled 8-pixel margin.
            return System.Windows.Forms.TextRenderer.MeasureText(text, UiKit.F(9f)).Width + UiKit.Dpi(8);
        }

        internal static Label Cap(string text, int x, int y = 17, int w = 0) {
            // The width is the larger of the scaled requested width and the measured text width,
            // so w = 0 sizes the label to its text.
            return new Label {
                Text = text,
                AutoSize = false,
                Location = new System.Drawing.Point(UiKit.Dpi(x), UiKit.Dpi(y)),
                Size = new System.Drawing.Size(System.Math.Max(UiKit.Dpi(w), CapTextWidth(text)), UiKit.Dpi(22)),
                ForeColor = UiKit.TextSub,
                Font = UiKit.F(9f)
            };
        }

        internal static TextBox Box(int x, int y, int w, string text = "") {
            TextBox b = UiKit.Input(UiKit.Dpi(w), text);
            b.Location = new System.Drawing.Point(UiKit.Dpi(x), UiKit.Dpi(y));
            return b;
        }

        internal static ComboBox Combo(int x, int y, int w) {
            ComboBox c = new ComboBox();
            c.Location = new System.Drawing.Point(UiKit.Dpi(x), UiKit.Dpi(y));
            c.Width = UiKit.Dpi(w);
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            UiKit.StyleCombo(c);
            return c;
        }

        internal static DataGridView Grid(params string[] titles) {
            // Every column gets FillWeight 100, so no column outweighs another.
            int[] ws = new int[titles.Length];
            for (int i = 0; i < ws.Length; i++) {
                ws[i] = 100;
            }
            return Grid(ws, titles);
        }

        internal static DataGridView Grid(int[] weights, params string[] titles) {
            DataGridView g = new DataGridView();
            g.Dock = DockStyle.Fill;
            UiKit.StyleGrid(g, true);
            for (int i = 0; i < titles.Length; i++) {
                // Missing or short weights fall back to 100; weights {200, 100} give the first
                // column twice the FillWeight of the second.
                int w = weights != null && i < weights.Length ? weights[i] : 100;
                // Columns are named c0, c1 and so on by position.
                int idx = g.Columns.Add("c" + i, titles[i]);
                g.Columns[idx].FillWeight = w;
            }
            return g;
        }

        internal static DataGridViewRow AddRow(DataGridView g, JToken tag, params string[] cells) {
            int i = g.Rows.Add();
            DataGridViewRow row = g.Rows[i];
            // Cells beyond the column count are dropped; fewer cells leave the remaining columns
            // empty.
            for (int c = 0; c < cells.Length && c < g.Columns.Count; c++) {
                row.Cells[c].Value = cells[c];
            }
            // Tag holds the source token so the row's data can be looked up from the row later.
            row.Tag = tag;
            return row;
        }

        internal static void Right(DataGridView g, params int[] colIndexes) {
            foreach (int col in colIndexes) {
                // Out-of-range indexes are ignored.
                if (col >= 0 && col < g.Columns.Count) {
                    g.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
        }

        internal static void Tint(DataGridViewRow row, System.Drawing.Color color) {
            row.DefaultCellStyle.ForeColor = color;
        }
    }
}
