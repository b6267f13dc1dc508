using System;
namespace GarnoVik.App {
    sealed class CartLine {
        // behind-the-scenes identity (never displayed): which menu dish this came from
        public long DishId; public double BasePrice;
        // amounts
        public double Price;                                          // unit price including Extra (人工定价可任填)
        // two display lines
        public string Name = "", Spec = "", Addons = "", Remark = ""; // Addons = comma-separated free text
        /// <summary>
        /// Rounding to cents before the 0.004 test keeps float noise from showing as a surcharge; a
        /// price below BasePrice gives 0, never a negative Extra. Example: Price 12.5, BasePrice 10
        /// gives 2.5.
        /// </summary>
        public double Extra { get { double d = System.Math.Round(Price - BasePrice, 2); return d > 0.004 ? d : 0; } }
        public double Qty = 1;
        /// <summary>
        /// Rounded per line to cents, e.g. 3.333 × 3 gives 10.00.
        /// </summary>
        public double Amount { get { return System.Math.Round(Price * Qty, 2); } }
        // display text (no substring parsing anywhere)
        public string PriceText { get { return Price.ToString("0.00"); } }
        public string ExtraText { get { return Extra > 0 ? Extra.ToString("0.00") : ""; } }
        public string AddonText { get { // add-ons joined, then the remark as a separate part
            var parts = new System.Collections.Generic.List<string>();
            // Empty and blank pieces are dropped, so "a,,b " yields two parts, not four.
            foreach(string a in (Addons ?? "").Split(',')){ string t = a.Trim(); if(t.Length>0) parts.Add(t); }
            string text = string.Join(" · ", parts.ToArray());
            if(Remark.Length>0) text = text.Length>0 ? text+"\u3000"+Remark : Remark;                            // 备注 stays apart from the 做法 line
            return text; } }
        public string SpecText { get { return Spec ?? ""; } }
        /// <summary>Second line under the dish name: own spec and add-ons, followed by the chosen combo options.</summary>
        public string SecondText { get {
            string ownDetail = JoinSecond(SpecText, AddonText);
            string combo = ComboText;
            if(combo.Length==0) return ownDetail;
            // The "选：" prefix is added only when combo picks exist.
            return ownDetail.Length>0 ? ownDetail + " · 选：" + combo : "选：" + combo; } }
        public static string JoinSecond(string spec, string detail)
        {
            spec = (spec ?? "").Trim(); detail = (detail ?? "").Trim();
            if(spec.Length>0 && detail.Length>0) return spec + " · " + detail;
            // When only one side is non-empty it is returned without a separator.
            return detail.Length>0 ? detail : spec; }
        /// <summary>
        /// Price is formatted to cents, so 12.5 and 12.50 merge; Spec, Addons and Remark are raw,
        /// so "a,b" and "a, b" stay separate lines. Temps and Picks are not part of the key.
        /// </summary>
        public string MergeKey { get { return DishId + "|" + Spec + "|" + Addons + "|" + Remark + "|" + Price.ToString("0.00") + "|" + ComboKey; } } // 相同(含备注) 合并累加
        // 人工 temp 小项
        public System.Collections.Generic.List<TempItem> Temps = new System.Collections.Generic.List<TempItem>();
        public sealed class TempItem { public string Name=""; public double Extra; public TempItem(){} public TempItem(string name,double extra){ Name=name??""; Extra=extra; } }
        // bundled picks (优惠套餐 子菜品)
        public System.Collections.Generic.List<Pick> Picks = new System.Collections.Generic.List<Pick>();
        public sealed class Pick { public string Group=""; public string Name=""; public Pick(){} public Pick(string group,string name){ Group=group??""; Name=name??""; } }
        // combo selections (联动): chosen 可选做法, each tagged with its combo group
        public System.Collections.Generic.List<ComboPick> ComboPicks = new System.Collections.Generic.List<ComboPick>();
        public sealed class ComboPick { public long GroupId; public long DishId; public string Name=""; public ComboPick(){} public ComboPick(long groupId,long dishId,string name){ GroupId=groupId; DishId=dishId; Name=name??""; } }
        // combo merge identity: two combo lines with different picks are different lines (sorted)
        public string ComboKey { get {
            if(ComboPicks==null||ComboPicks.Count==0) return "";
            var a = new System.Collections.Generic.List<string>();
            foreach(var x in ComboPicks) a.Add(x.GroupId+":"+x.DishId);
            // Ordinal sorting makes the key independent of the order picks were chosen in; picks
            // 2:7 and 1:9 always give "1:9,2:7".
            a.Sort(StringComparer.Ordinal);
            return string.Join(",", a.ToArray()); } }
        /// <summary>联动 display text: picks of one group joined by 、, groups joined by · in first-seen order.</summary>
        public string ComboText { get {
            if(ComboPicks==null||ComboPicks.Count==0) return "";
            var by = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<string>>();
            var order = new System.Collections.Generic.List<long>();
            foreach(var x in ComboPicks)
            {
                System.Collections.Generic.List<string> lst;
                // The order list records each group once, at first sight, because Dictionary
                // enumeration order is not guaranteed.
                if(!by.TryGetValue(x.GroupId, out lst)){ lst = new System.Collections.Generic.List<string>(); by[x.GroupId] = lst; order.Add(x.GroupId); }
                lst.Add(x.Name);
            }
            var parts = new System.Collections.Generic.List<string>();
            foreach(long gid in order) parts.Add(string.Join("、", by[gid].ToArray()));
            return string.Join(" · ", parts.ToArray()); } }
    }
}
