/*
 * Shows a modal picker of actions for one table, built from that table's JSON row. It lays out a
 * title, a one-line status summary and a stack of buttons. Which buttons appear depends on
 * canOrder, canSettle and the row's "seated" flag. Each action button records its choice through
 * Done, which closes the dialog. Ask shows the dialog and returns that choice, so Cancel, Esc or
 * closing the window yields Result.None.
 */
namespace GarnoVik.App.Forms;

using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

/// <summary>桌台操作：点餐 / 加菜、有客人时结账、更多（转台·并桌·拆桌·催菜·清台）。</summary>
internal sealed class TableActionDialog : BrandForm
{
    /// <summary>
    /// None is what Ask returns when the dialog is dismissed without choosing an action.
    /// </summary>
    internal enum Result { None, Order, Checkout, More }

    private Result _result = Result.None;

    private TableActionDialog(JToken row, string tableName, bool canOrder, bool canSettle)
    {
        Text = "桌台 · " + tableName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        BackColor = UiKit.Bg;
        Font = UiKit.FontNormal;
        ShowInTaskbar = false;

        // A missing "seated" key counts as an empty table.
        var seated = row["seated"] != null && (bool)row["seated"];

        var width = UiKit.Dpi(392);
        var pad = UiKit.Dpi(24);
        var inner = width - pad * 2;
        var y = UiKit.Dpi(18);

        var title = new Label { Text = tableName, Font = UiKit.F(14f, FontStyle.Bold), ForeColor = UiKit.TextMain, AutoSize = false,
            Location = new Point(pad, y), Size = new Size(inner, UiKit.Dpi(26)) };
        y += UiKit.Dpi(30);
        var desc = new Label { ForeColor = UiKit.TextSub, Font = UiKit.F(9f), AutoSize = false,
            Location = new Point(pad, y), Size = new Size(inner, UiKit.Dpi(22)),
            Text = Describe(row, seated) };
        y += UiKit.Dpi(30);
        Controls.Add(title);
        Controls.Add(desc);

        if (canOrder)
        {
            var order = UiKit.PrimaryButton("点餐 / 加菜", inner, UiKit.Dpi(52), UiKit.F(12f, FontStyle.Bold));
            order.Location = new Point(pad, y);
            order.Click += (_, _) => Done(Result.Order);
            Controls.Add(order);
            y += UiKit.Dpi(52 + 8);
        }
        // Checkout needs both permission and a seated party, so a free table never shows this
        // button even when canSettle is true.
        if (seated && canSettle)
        {
            var settle = UiKit.PrimaryButton("结账", inner, UiKit.Dpi(52), UiKit.F(12f, FontStyle.Bold));
            settle.Location = new Point(pad, y);
            settle.Click += (_, _) => Done(Result.Checkout);
            Controls.Add(settle);
            y += UiKit.Dpi(52 + 8);
        }

        var more = UiKit.Button("更多操作（转台 / 并桌 / 拆桌 / 催菜 / 清台）", inner, UiKit.Dpi(38));
        more.Location = new Point(pad, y);
        more.Click += (_, _) => Done(Result.More);
        Controls.Add(more);
        y += UiKit.Dpi(38 + 8);

        var close = UiKit.Button("取消", inner, UiKit.Dpi(34));
        close.Location = new Point(pad, y);
        close.DialogResult = DialogResult.Cancel;
        Controls.Add(close);
        // The last step adds an 18-unit bottom margin. With every button shown, y goes 18 → 48 →
        // 78 → 138 → 198 → 244 → 296, so the window's client height is about Dpi(296).
        y += UiKit.Dpi(34) + UiKit.Dpi(18);

        ClientSize = new Size(width, y);
        // No accept button, so Enter does not pick an action. Esc clicks close, which leaves
        // _result at None.
        AcceptButton = null;
        CancelButton = close;
    }

    /// <summary>
    /// Missing numeric fields read as 0. A seated row with guest_count 4, bill_items 3 and
    /// bill_amount 128.5 gives "&lt;status&gt; · 4 人 · 3 个菜 · ¥128.50".
    /// </summary>
    private static string Describe(JToken row, bool seated)
    {
        if (!seated)
        {
            var seats = row["seats"] != null ? (int)row["seats"] : 0;
            return "空闲 · " + seats + " 座";
        }
        var status = (string?)row["order_statusText"] ?? "在座";
        var guests = row["guest_count"] != null ? (int)row["guest_count"] : 0;
        var amount = row["bill_amount"] != null ? (double)row["bill_amount"] : 0;
        var items = row["bill_items"] != null ? (int)row["bill_items"] : 0;
        return status + " · " + guests + " 人 · " + items + " 个菜 · ¥" + amount.ToString("0.00");
    }

    /// <summary>
    /// _result is set before closing so Ask can read it after ShowDialog returns.
    /// </summary>
    private void Done(Result r)
    {
        _result = r;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// The ShowDialog result is ignored because _result already tells which action was chosen. The
    /// using block disposes the dialog only after _result has been read.
    /// </summary>
    internal static Result Ask(IWin32Window? owner, JToken row, string tableName, bool canOrder, bool canSettle)
    {
        using var dialog = new TableActionDialog(row, tableName, canOrder, canSettle);
        dialog.ShowDialog(owner);
        return dialog._result;
    }
}
