/*
 * Base for pages that fill their host area, sharing the host, API client and session with derived
 * pages. The virtual show, shown, hide and prewarm hooks do nothing by default, and the base
 * allows hiding. Check reports a failed API result with an error dialog. GoodsSignature flattens
 * goods rows into one string that changes when any listed field of any row changes.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms
{
    public abstract class PageBase : UserControl
    {
        protected readonly AppHost Host;
        protected readonly ApiClient _api;
        protected readonly Session _session;
        /// <summary>
        /// Records whether the dark theme was active when the page was built.
        /// </summary>
        public bool AppliedDark;

        protected PageBase(AppHost host, ApiClient api, Session session)
        {
            Host = host;
            _api = api;
            _session = session;
            Dock = DockStyle.Fill;
            BackColor = UiKit.Bg;
            AppliedDark = UiKit.IsDark;
        }

        public virtual void OnShowPage()
        {
        }

        public virtual void OnShownPage()
        {
        }

        /// <summary>
        /// The base implementation always allows the page to be hidden.
        /// </summary>
        public virtual bool OnHidePage()
        {
            return true;
        }

        public virtual void OnPrewarm()
        {
        }

        /// <summary>
        /// Returns r.Ok; on failure it shows the result's message, or 操作失败 when that message is
        /// empty.
        /// </summary>
        protected bool Check(ApiResult r)
        {
            if (r.Ok)
            {
                return true;
            }
            UiKit.Error(this, r.Message.Length > 0 ? r.Message : "操作失败", "错误");
            return false;
        }

        /// <summary>
        /// Appends each row's fields in a fixed order, separated by | and ending in ;. For example,
        /// a row with barcode 690, name Tea and salePrice 3.5, with every other field missing,
        /// gives "690|Tea||3.5|0|0|0|0||0;". Numbers are rounded to four decimals, and null rows
        /// yield "".
        /// </summary>
        protected static string GoodsSignature(List<JObject> rows)
        {
            if (rows == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(rows.Count * 32);
            for (int i = 0; i < rows.Count; i++)
            {
                JObject row = rows[i];
                // Only a real JSON boolean true counts as disabled; any other type is written as
                // 0.
                bool disabled = row["disabled"] != null
                    && row["disabled"].Type == JTokenType.Boolean
                    && (bool)row["disabled"];
                sb.Append(TextOf(row["barcode"])).Append('|')
                    .Append(TextOf(row["name"])).Append('|')
                    .Append(TextOf(row["category"])).Append('|')
                    .Append(NumOf(row["salePrice"]).ToString("0.####")).Append('|')
                    .Append(NumOf(row["memberPrice"]).ToString("0.####")).Append('|')
                    .Append(NumOf(row["costPrice"]).ToString("0.####")).Append('|')
                    .Append(NumOf(row["stockQty"]).ToString("0.####")).Append('|')
                    .Append(NumOf(row["warnQty"]).ToString("0.####")).Append('|')
                    .Append(TextOf(row["unit"])).Append('|')
                    .Append(disabled ? "1" : "0").Append(';');
            }
            return sb.ToString();
        }

        private static string TextOf(JToken t)
        {
            if (t != null && t.Type != JTokenType.Null)
            {
                return t.ToString();
            }
            return "";
        }

        /// <summary>
        /// Missing, null or unparsable values become 0.
        /// </summary>
        private static double NumOf(JToken t)
        {
            double value;
            if (t == null || t.Type == JTokenType.Null || !double.TryParse(t.ToString(), out value))
            {
                return 0d;
            }
            return value;
        }
    }
}
