/*
 * Decides whether a dish held as a JSON object may be sold, and produces the wording shown to the
 * clerk when it may not. BlockedReason reads the dish's flags, limit quantity and limit date and
 * lets SoldOutRule.Sellable decide. IsSoldOut is only the non-empty test on that reason.
 * MergeFresh copies fresh sold-out fields into the dish and reports whether that test flipped.
 */
using System;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Domain;

namespace GarnoVik.App.Forms
{
    /// <summary>
    /// 本机对「能不能卖」的单一判断口：点菜开单前必过这里。
    /// SoldOutRule 是纯规则；这里只把 JSON 菜品喂进去，并把结论讲成人话。
    /// </summary>
    internal static class DishAvailability
    {
        /// <summary>菜品已停用或已沽清/估清耗尽 -> 不卖。</summary>
        internal static bool IsSoldOut(JObject dish, DateTime today)
        {
            // Any non-empty reason means blocked, so this method and BlockedReason cannot
            // disagree.
            return BlockedReason(dish, today).Length != 0;
        }

        /// <summary>不卖时给出给店员看的原因（「「菜名」已沽清」/「「菜名」已停用」）；可卖返回 ""。</summary>
        internal static string BlockedReason(JObject dish, DateTime today)
        {
            // A null dish yields an empty reason, so it counts as sellable.
            if (dish == null) return "";
            string name = Str(dish, "name");
            // Disabled is checked before the rule and wins, so a dish that is both disabled and
            // sold out gets the disabled wording.
            if (Flag(dish, "disabled")) return "「" + name + "」已停用";
            // Both spellings of the sold-out flag are honoured; MergeFresh writes the camel-case
            // one.
            bool manualSoldOut = Flag(dish, "sold_out") || Flag(dish, "soldOut");
            // A missing limit_qty key is passed as -1. A present but null or unparsable value
            // becomes 0 through Num, so the rule sees the two cases differently.
            double limitQty = dish["limit_qty"] == null ? -1 : Num(dish, "limit_qty");
            string limitDate = Str(dish, "limit_date");
            bool sellable = SoldOutRule.Sellable(false, manualSoldOut, limitQty, limitDate, today);
            return sellable ? "" : "「" + name + "」已沽清";
        }

        /// <summary>
        /// 用详情查询刷新的一条估清结果并入菜品；返回「卖不卖」有没有因此变了——
        /// 变了才需要动列表。
        /// </summary>
        internal static bool MergeFresh(JObject dish, JObject fresh, DateTime today)
        {
            if (dish == null || fresh == null) return false;
            // Taken before copying so the return value reports only a change caused by this merge.
            bool before = IsSoldOut(dish, today);
            Copy(dish, fresh, "sold_out");
            Copy(dish, fresh, "soldOut");
            Copy(dish, fresh, "limit_qty");
            Copy(dish, fresh, "limit_date");
            Copy(dish, fresh, "disabled");

            // 服务器不回 soldOut 时，按同一套规则自行换算
            if (fresh["soldOut"] == null)
            {
                double limitQty = dish["limit_qty"] == null ? -1 : Num(dish, "limit_qty");
                bool sellable = SoldOutRule.Sellable(
                    Flag(dish, "disabled"), Flag(dish, "sold_out"),
                    limitQty, Str(dish, "limit_date"), today);
                // Stores the derived result under soldOut, which BlockedReason reads as a manual
                // flag. A server answer with limit fields but no soldOut can therefore still flip
                // the dish.
                dish["soldOut"] = !sellable;
            }
            return before != IsSoldOut(dish, today);
        }

        private static void Copy(JObject to, JObject from, string key)
        {
            // Keys absent from fresh leave the dish's value as it was; present ones are replaced
            // by a deep clone.
            if (from[key] != null) to[key] = from[key].DeepClone();
        }

        private static bool Flag(JObject o, string key)
        {
            JToken v = o[key];
            if (v == null || v.Type == JTokenType.Null) return false;
            bool b;
            // Accepts true or false text in any letter case. Anything else goes to the numeric
            // test, so 1 is true, and 0 or text like "yes" is false.
            if (bool.TryParse(v.ToString(), out b)) return b;
            // 布尔解析不了时按数字兜底
            return Num(o, key) > 0;
        }

        private static double Num(JObject o, string key)
        {
            JToken v = o[key];
            if (v == null || v.Type == JTokenType.Null) return 0;
            double d;
            return double.TryParse(v.ToString(), out d) ? d : 0;
        }

        private static string Str(JObject o, string key)
        {
            JToken v = o[key];
            return v == null || v.Type == JTokenType.Null ? "" : v.ToString();
        }
    }
}
