/*
 * Holds the store's service mode as one of three codes in a process-wide static field. From it,
 * the class derives whether the counter workflow applies and which badge text to show. Set passes
 * its input through Normalize, so any unknown or null code becomes dine-in.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoVik.Core;
using GarnoVik.Core.App;

namespace GarnoVik.App
{
    /// <summary>
    /// 门店业态：正餐、快餐、饮品。快餐和饮品走柜台模式；认不出的代码一律按正餐。
    /// </summary>
    internal static class FoodMode
    {
        public const string DineIn = "dinein";
        public const string FastFood = "fastfood";
        public const string Drink = "drink";

        /// <summary>
        /// Public and writable, so assigning it directly skips Normalize, while Set normalises.
        /// </summary>
        public static string Code = DineIn;

        public static bool Counter
        {
            get { return Code == FastFood || Code == Drink; }
        }

        public static string Badge
        {
            get
            {
                if (Code == FastFood) return "快餐 · 柜台";
                if (Code == Drink) return "奶茶 · 咖啡";
                return "中餐 · 正餐";
            }
        }

        /// <summary>
        /// Dine-in whatever the current mode.
        /// </summary>
        public static string DefaultOrderType
        {
            get { return DineIn; }
        }

        public static string Normalize(string code)
        {
            // Matching ignores case: "FastFood" becomes "fastfood", while null or "takeout" falls
            // through to dine-in.
            if (FastFood.Equals(code, StringComparison.OrdinalIgnoreCase)) return FastFood;
            if (Drink.Equals(code, StringComparison.OrdinalIgnoreCase)) return Drink;
            return DineIn;
        }

        public static void Set(string code)
        {
            Code = Normalize(code);
        }
    }

}
