/*
 * Turns receipt JSON objects into printer bytes and sends them to the receipt printer, the label
 * printer or per-station kitchen printers. KindOf classifies each receipt, EscPos renders it to
 * ESC/POS, and PrinterCodec encodes it with Charset. Label and cup-sticker commands are TSPL or
 * CPCL text, encoded by EncodeText. Configuration comes from delegate properties that are called
 * again on every print, so changes apply without rebuilding the service. PrintAuto, OpenDrawer,
 * PrintCupStickers and DispatchKitchen swallow all errors, while TestPrint, TestCupSticker and the
 * label methods throw or return the reason.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GarnoVik.Core.Domain;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Print
{
    /// <summary>
    /// 打印机业务入口：把小票 JObject 渲染成 ESC/POS 字节流，经 IPrinterChannel 发到打印机。
    /// 字符编码默认 GBK（中文小票机）；可改。
    /// </summary>
    public sealed class PrinterService
    {
        /// <summary>
        /// Backing field for Charset. The setter trims the value and turns null or blank into GBK,
        /// so after construction it is never empty.
        /// </summary>
        private string _charset;

        public PrinterService(IPrinterChannel receiptChannel, string charset = "GBK")
        {
            ReceiptChannel = receiptChannel;
            Charset = charset;
        }

        /// <summary>字符编码，空/纯空白退回 GBK。</summary>
        public string Charset
        {
            get { return _charset; }
            set { _charset = value == null || value.Trim().Length == 0 ? "GBK" : value.Trim(); }
        }

        /// <summary>小票打印机通道（可为 null = 未配置）。</summary>
        public IPrinterChannel ReceiptChannel { get; set; }

        /// <summary>标签打印机通道（可为 null = 未配置）。</summary>
        public IPrinterChannel LabelChannel { get; set; }

        /// <summary>懒刷新标签通道：LabelChannel 为 null 时（如打印机后插上或通电滞后），
        /// 打印前先调一次此钩子补建通道。</summary>
        public System.Action LabelRefresher { get; set; }

        /// <summary>
        /// Returns LabelChannel. If that is null and a refresher is set, it calls the refresher
        /// once, ignores its errors and reads the property again. A null result still means no
        /// label printer.
        /// </summary>
        private IPrinterChannel LabelChannelOrRefresh()
        {
            IPrinterChannel ch = LabelChannel;
            if (ch == null && LabelRefresher != null)
            {
                // 拿不到标签机时立刻补建一次；不缓存失败也无所谓——下次打印再刷新
                try { LabelRefresher(); } catch (Exception) { }
                ch = LabelChannel;
            }
            return ch;
        }

        /// <summary>厨打配置 JSON 取数委托。每次打印时取一次最新 JSON，空 / null 即视为「不开厨打」。
        /// 委托式注入保持核心层零硬件依赖，也方便单测时直接 fake。</summary>
        public Func<string> KitchenConfigProvider { get; set; }

        /// <summary>杯贴配置 JSON 取数委托。返回结构 {"enabled":bool,"mode":"whole"/"item","out":"receipt"/"label",
        /// "categories":[...],"items":[条码,...],"formatId":""}。
        /// 为空 / null 即「未配置」。每次打印现取，不缓存。</summary>
        public Func<string> CupStickerConfigProvider { get; set; }

        /// <summary>标签尺寸列表 JSON 委托。DispatchCupStickers 用它把选中的那张 LabelFormat 取出来套用；
        /// 返回 null / 解析不出即回退到默认杯贴 LabelFormat。每次委托现取，不缓存。</summary>
        public Func<string> LabelFormatsProvider { get; set; }

        /// <summary>条码 → 品类名委托（杯贴「按品类」匹配、厨打分流用）。null 则只能按条码集匹配。</summary>
        public Func<string, string> CategoryOf { get; set; }

        /// <summary>每台厨打机的出口工厂（测试可注入捕获器）。null 时按 IP:端口 建 TCP。</summary>
        public Func<KitchenPrinter, IPrinterChannel> KitchenChannelFactory { get; set; }

        /// <summary>判断小票类型：含 saleCount 为班结汇总（shift）；无 orderNo 但有 amount 为充值（recharge）；
        /// 其余为商品销售（sale）。</summary>
        public static string KindOf(JObject receipt)
        {
            // Order matters: any receipt with saleCount is a shift summary, even if it also has
            // orderNo or amount. For example, {amount:50} is recharge and {orderNo:"A1",amount:50}
            // is sale. A key holding JSON null counts as absent.
            if (Has(receipt, "saleCount")) return "shift";       // 班结汇总
            if (!Has(receipt, "orderNo") && Has(receipt, "amount")) return "recharge"; // 充值
            return "sale";
        }

        /// <summary>返回渲染并编码后的 ESC/POS 流。</summary>
        public byte[] Render(JObject receipt)
        {
            string kind = KindOf(receipt);
            byte[] esc = kind == "shift" ? EscPos.Shift(receipt)
                       : kind == "recharge" ? EscPos.Recharge(receipt)
                       : EscPos.Receipt(receipt);
            return PrinterCodec.Encode(esc, Charset);
        }

        /// <summary>发到小票机并返回字节数；未配置小票机或发送失败时抛出异常。</summary>
        public int TestPrint(JObject receipt)
        {
            byte[] bytes = Render(receipt);
            IPrinterChannel ch = ReceiptChannel;
            // Rendering runs before the channel check, so a receipt that fails to render reports
            // that error even when no printer is configured.
            if (ch == null) throw new InvalidOperationException("未配置小票打印机（请在「系统设置→打印设置」选择打印机）");
            ch.Send(bytes);
            return bytes.Length;
        }

        /// <summary>静默打印: 通道未配置 / 网络坏 时不冒泡；
        /// 想知道错误可单独调 TestPrint 查看。</summary>
        public void PrintAuto(JObject receipt)
        {
            // The channel is read once into a local, so a reassignment between the null check and
            // Send cannot lead to a call on null.
            try { IPrinterChannel ch = ReceiptChannel; if (ch != null) ch.Send(Render(receipt)); }
            catch (Exception) { }
        }

        /// <summary>弹钱箱（用于小票机直连）；静默失败。</summary>
        public void OpenDrawer()
        {
            try { IPrinterChannel ch = ReceiptChannel; if (ch != null) ch.Send(EscPos.Drawer()); }
            catch (Exception) { }
        }

        /// <summary>打印单张价格标签。label 形如
        /// {barcode,name,price,[widthMm],[heightMm]}：条码为空 throw InvalidOperationException。
        /// 宽高 ≤ 0 时退回 40×30（常见标签尺寸）。
        /// protocol 为 "CPCL" 时生成 CPCL 指令，其余取值一律按 TSPL。返回实际发送字节数。</summary>
        public int PrintPriceLabel(JObject label, string protocol)
        {
            // Sizes are truncated to whole millimetres. For example, widthMm -5 and heightMm 25.7
            // give a 40 × 25 label.
            int w = (int)EscPos.Num(label, "widthMm"); int h = (int)EscPos.Num(label, "heightMm");
            if (w <= 0) w = 40; if (h <= 0) h = 30;
            // 默认模板 = 老代码的尺寸比例（NameSize 3 / PriceSize 6 / 高 10）
            LabelFormat fmt = new LabelFormat { WidthMm = w, HeightMm = h, NameSize = 3, PriceSize = 6, BarcodeHeight = 10, BarcodeType = "128", GapMm = 2, ShowName = true, ShowPrice = true, ShowBarcode = true };
            return PrintLabelTemplate(label, fmt, protocol);
        }

        /// <summary>打印单张价格标签（TSPL/CPCL），套用 format 模板。
        /// format 为 null 时用默认模板 FirstOfType("price")。
        /// protocol 取 "CPCL" 走 CPCL，其余一律 TSPL。
        /// 返回字节数。</summary>
        public int PrintLabelTemplate(JObject label, LabelFormat format, string protocol)
        {
            string barcode = EscPos.Str(label, "barcode");
            // The barcode is checked before the channel lookup, so an empty barcode is reported
            // first and the refresher is not called.
            if (barcode.Length == 0) throw new InvalidOperationException("条码为空");
            IPrinterChannel ch = LabelChannelOrRefresh();
            if (ch == null) throw new InvalidOperationException("未配置标签打印机（请在「系统设置→标签打印」选择打印机）");
            // null = 系统内置默认模板 FirstOfType("price")
            LabelFormat fmt = format ?? LabelFormat.FirstOfType(LabelFormat.Defaults(), "price");
            // Protocol matching ignores case and surrounding spaces, so " cpcl " selects CPCL.
            // Null or any other value selects TSPL.
            string cmd = (protocol ?? "").Trim().ToUpperInvariant() == "CPCL"
                ? LabelRender.CpclLabel(fmt, EscPos.Str(label, "name"), barcode, EscPos.Num(label, "price"), 0)
                : LabelRender.TsplLabel(fmt, EscPos.Str(label, "name"), barcode, EscPos.Num(label, "price"));
            // Label commands are text, so they go through EncodeText, which falls back to UTF-8
            // for an unknown Charset. Receipt streams go through PrinterCodec instead.
            byte[] bytes = EncodeText(cmd);
            ch.Send(bytes);
            return bytes.Length;
        }

        /// <summary>批量打印多张价格标签：每个 item 读 name/barcode/price/copies，按 copies 发多次（1~99）。
        /// 标签机未配 → 抛错给调用方；条码空的跳过；
        /// 头一张就发不出去时抛出，其后发送失败计 failed++、继续打其它，返回实际发送总字节数。
        /// 所有 item 共用 format；null 时用默认模板 FirstOfType("price")。
        /// 协议：CPCL 走 CPCL，其余 TSPL。</summary>
        public int PrintLabelsBatch(JArray labels, LabelFormat format, string protocol, out int failed)
        {
            failed = 0;
            // Null or empty input is an error, not a silent no-op. failed is already 0 when this
            // throws.
            if (labels == null || labels.Count == 0) throw new InvalidOperationException("没有要打印的商品");
            IPrinterChannel ch = LabelChannelOrRefresh();
            if (ch == null) throw new InvalidOperationException("未配置标签打印机（请在「系统设置→标签打印」选择打印机）");
            LabelFormat fmt = format ?? LabelFormat.FirstOfType(LabelFormat.Defaults(), "price");
            string proto = (protocol ?? "").Trim().ToUpperInvariant();
            int sent = 0, ok = 0;
            foreach (JToken tk in labels)
            {
                // Non-object entries and entries with an empty barcode are skipped and are not
                // counted in failed.
                JObject it = tk as JObject; if (it == null) continue;
                string barcode = EscPos.Str(it, "barcode");
                if (barcode.Length == 0) continue;
                // Copies are truncated and clamped to 1..99. For example, 2.9 prints 2 sheets, 0
                // or below prints 1, and 150 prints 99.
                int copies = (int)EscPos.Num(it, "copies"); if (copies <= 0) copies = 1;
                if (copies > 99) copies = 99;
                // Each copy is rendered and sent on its own, so failed counts sheets, not items.
                for (int c = 0; c < copies; c++)
                {
                    try {
                        string cmd = proto == "CPCL"
                            ? LabelRender.CpclLabel(fmt, EscPos.Str(it, "name"), barcode, EscPos.Num(it, "price"), 0)
                            : LabelRender.TsplLabel(fmt, EscPos.Str(it, "name"), barcode, EscPos.Num(it, "price"));
                        byte[] bytes = EncodeText(cmd);
                        ch.Send(bytes);
                        sent += bytes.Length; ok++;
                    } catch (Exception) {
                        // ok counts successful sends across the whole batch, so only a failure
                        // before any sheet has gone out rethrows. If an item's first copy succeeds
                        // and its second fails, failed becomes 1 and the loop continues.
                        if (ok == 0) throw;   // 头一张就发不出去：大概率通道坏了，抛给调用方
                        failed++;             // 否则记一笔跳过，继续打其它
                    }
                }
            }
            // This is the total of bytes sent, not a count of sheets.
            return sent;
        }

        // ---------------- 杯贴 ----------------

        /// <summary>按后台保存的「杯贴」配置自动打杯贴。配置未取到 / 解析失败 / enabled 未开 → 不打。
        ///   · 整单一套：命中范围的商品名列成一张；
        ///   · 每杯各一套：命中的商品按 qty 逐张贴（qty=2 贴 2 张），单品最多 20 张。
        /// out 决定发到标签机还是小票机。永远不抛。</summary>
        public void PrintCupStickers(JObject receipt)
        {
            try
            {
                // Each early return is silent: no provider, empty JSON, unparsable JSON, or
                // Biz.JOn(cfg, "enabled") false. With suppress true, a missing channel also
                // returns quietly instead of throwing.
                Func<string> f = CupStickerConfigProvider; if (f == null) return;
                string json = f(); if (string.IsNullOrEmpty(json)) return;
                JObject cfg; try { cfg = JObject.Parse(json); } catch (Exception) { return; }
                if (!GarnoVik.Core.Domain.Biz.JOn(cfg, "enabled")) return;
                DispatchCupStickers(receipt, cfg, true);
            }
            catch (Exception) { }
        }

        /// <summary>「测试贴杯」按钮：用当前配置实际打一次。与 PrintCupStickers 的差别：
        /// 不看 enabled 开关，出错时返回错误原因（成功为 null）。
        /// 配置为空或解析失败时默认贴整单、出标签机。</summary>
        public string TestCupSticker(JObject receipt)
        {
            JObject cfg = null; Func<string> provider = CupStickerConfigProvider;
            // The enabled flag is not read here. Empty or unparsable JSON is replaced below with a
            // whole-order, label-printer default.
            string json = provider == null ? null : provider(); if (!string.IsNullOrEmpty(json)) { try { cfg = JObject.Parse(json); } catch (Exception) { cfg = null; } }
            if (cfg == null) cfg = new JObject { ["mode"] = "whole", ["out"] = "label" };
            try { DispatchCupStickers(receipt, cfg, false); return null; }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Builds a list of sticker field sets from the receipt and config, then sends each one to
        /// the label printer as TSPL or to the receipt printer as ESC/POS. suppress chooses between
        /// skipping errors (automatic printing) and throwing them (test button). An order without
        /// orderNo yields nothing, since orderNo is also the sticker barcode.
        /// </summary>
        private void DispatchCupStickers(JObject receipt, JObject cfg, bool suppress)
        {
            string orderNo = EscPos.Str(receipt, "orderNo"); if (orderNo.Length == 0) return;
            string pickup = EscPos.Str(receipt, "pickupNo");
            string time = FmtCupTime(EscPos.Str(receipt, "createTime"));

            // ①单品选择：mode=item 时逐商品计张；整单模式只出 1 张。
            bool itemMode = "item".Equals(EscPos.Str(cfg, "mode"), StringComparison.OrdinalIgnoreCase);
            // Both keys are compared case-insensitively. Any out value other than receipt,
            // including a missing one, goes to the label printer. Any mode other than item means
            // whole-order.
            bool toLabel = !"receipt".Equals(EscPos.Str(cfg, "out"), StringComparison.OrdinalIgnoreCase);
            List<string> catList = JStrList(cfg["categories"]), itemList = JStrList(cfg["items"]);
            // With both lists empty, every item is in scope. Otherwise an item must match at least
            // one of the two lists.
            bool scoped = catList.Count > 0 || itemList.Count > 0;
            // ②每杯(item)：逐商品计 qty（qty=2 贴 2 张）。整单(whole)：整单一套贴 1 张。
            List<JObject> jobs = new List<JObject>();
            if (itemMode)
            {
                JArray its = receipt["items"] as JArray;
                if (its != null)
                    foreach (JToken tk in its)
                    {
                        JObject it = tk as JObject; if (it == null) continue;
                        if (!CupItemApplies(it, catList, itemList, scoped)) continue;
                        if (EscPos.Str(it, "name").Length == 0) continue;
                        double q = EscPos.Num(it, "qty");
                        // Quantity rounds up and is clamped to 1..20 sheets: 1.5 gives 2, 0 or
                        // below gives 1, and 35 gives 20. The same JObject is added n times.
                        int n = (int)Math.Ceiling(q <= 0 ? 1 : q); if (n > 20) n = 20;
                        JObject sheet = CupSheet(pickup, it, orderNo, time);
                        for (int k = 0; k < n; k++) jobs.Add(sheet);
                    }
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                JArray items = receipt["items"] as JArray;
                if (items != null)
                    foreach (JToken tk in items)
                    {
                        JObject it = tk as JObject; if (it == null) continue;
                        if (!CupItemApplies(it, catList, itemList, scoped)) continue;
                        string nm = EscPos.Str(it, "name"); if (nm.Length == 0) continue;
                        // Names are joined with the enumeration comma. Collection stops once the
                        // text reaches 60 characters, so the last name added can carry it past 60.
                        if (sb.Length > 0) sb.Append("、"); sb.Append(nm);
                        if (sb.Length >= 60) break;
                    }
                if (sb.Length == 0) return; // 整单下仍无一命中范围的商品 → 不贴
                JObject one = new JObject();
                one["pickup"] = pickup; one["item"] = sb.ToString();
                // price is written only when payable is present and not JSON null, so a sticker
                // without a total has no price field rather than 0.
                if (receipt["payable"] != null && receipt["payable"].Type != JTokenType.Null) one["price"] = EscPos.Num(receipt, "payable");
                one["barcode"] = orderNo; one["orderNo"] = orderNo;
                one["time"] = time; jobs.Add(one);
            }
            // Returning here comes before the channel check. So when nothing matches, a test
            // reports success without a missing-printer error.
            if (jobs.Count == 0) return;

            if (toLabel)
            {
                IPrinterChannel ch = LabelChannelOrRefresh();
                if (ch == null) { if (suppress) return; throw new InvalidOperationException("未配置标签打印机（请在「系统设置→硬件设置」选择标签打印机）"); }
                // 按配置里的 formatId 取模板；无 formatId / 对比不上时按 type="cup" 取第一张兜底。
                Func<string> lf = LabelFormatsProvider;
                // The format list is read on every dispatch. An empty parse result is replaced by
                // the built-in defaults before searching.
                List<LabelFormat> fmts = LabelFormat.ParseList(lf == null ? null : lf());
                if (fmts.Count == 0) fmts = LabelFormat.Defaults();
                // Lookup order is the configured formatId, then the first cup format in the loaded
                // list, then the first cup format among the built-in defaults.
                LabelFormat fmt = LabelFormat.Find(fmts, EscPos.Str(cfg, "formatId"))
                    ?? LabelFormat.FirstOfType(fmts, "cup")
                    ?? LabelFormat.FirstOfType(LabelFormat.Defaults(), "cup");
                foreach (JObject j in jobs)
                {
                    // With suppress, a failed sheet is skipped and the rest still go out. In test
                    // mode the first failure ends the loop and becomes the returned message.
                    try { ch.Send(EncodeText(LabelRender.TsplCupSticker(fmt, j))); }
                    catch (Exception) { if (!suppress) throw; }
                }
            }
            else
            {
                IPrinterChannel ch = ReceiptChannel;
                if (ch == null) { if (suppress) return; throw new InvalidOperationException("未配置小票打印机（请在「系统设置→硬件设置」选择小票打印机）"); }
                // The receipt's width is written onto every sheet before rendering, so
                // EscPos.CupSticker sees the receipt's paper width.
                string w = EscPos.Str(receipt, "width"); // 透传纸宽
                foreach (JObject j in jobs)
                {
                    try { j["width"] = w; ch.Send(PrinterCodec.Encode(EscPos.CupSticker(j), Charset)); }
                    catch (Exception) { if (!suppress) throw; }
                }
            }
        }

        /// <summary>命中「贴杯范围」判定：scoped=false → 整单都贴；=true → 命中勾选的 品类（名）或 指定商品（条码）。</summary>
        private bool CupItemApplies(JObject it, List<string> scopeCats, List<string> scopeItems, bool scoped)
        {
            if (!scoped) return true;
            string b = EscPos.Str(it, "barcode");
            if (scopeItems.Count > 0 && b.Length > 0 && scopeItems.Contains(b)) return true;
            // Category matching needs both a barcode and CategoryOf. An item with no barcode, or
            // with a null or empty category, never matches by category.
            if (scopeCats.Count > 0 && b.Length > 0) { string cat = CategoryOf != null ? (CategoryOf(b) ?? "") : ""; if (cat.Length > 0 && scopeCats.Contains(cat)) return true; }
            return false;
        }

        /// <summary>把一行订单商品渲染成贴纸的一套字段：item = 商品名称，remark = 配料/备注。</summary>
        private static JObject CupSheet(string pickup, JObject it, string orderNo, string time)
        {
            JObject sheet = new JObject();
            sheet["pickup"] = pickup;
            string baseName = EscPos.Str(it, "baseName");
            // baseName wins over name when present, and spec is appended only to baseName. For
            // example, baseName Tea with spec Large gives Tea(Large). A plain name is used as it
            // is, even if spec is set.
            string name = baseName.Length > 0 ? baseName : EscPos.Str(it, "name");
            // 规格（大/小杯、份）并入商品名，如「爆米花(大杯)」
            string spec = EscPos.Str(it, "spec");
            if (baseName.Length > 0 && spec.Length > 0) name = baseName + "(" + spec + ")";
            sheet["item"] = name;
            // Addon entries are trimmed, blanks are dropped, and the rest are joined with +. For
            // example, [" ice ", "", "sugar"] gives ice+sugar. With nothing left, no remark key is
            // written.
            string addons = JoinTokens(it["addons"], "+"); if (addons.Length > 0) sheet["remark"] = addons; // 配料
            if (it["price"] != null && it["price"].Type != JTokenType.Null) sheet["price"] = EscPos.Num(it, "price"); // 单价
            string unit = EscPos.Str(it, "unit"); if (unit.Length > 0) sheet["unit"] = unit;
            sheet["barcode"] = orderNo; sheet["time"] = time;
            return sheet;
        }

        /// <summary>JArray → 去掉两端空白的字串清单（长度为 0 剔除）；非数组返回空清单。</summary>
        private static List<string> JStrList(JToken t)
        {
            List<string> list = new List<string>();
            JArray arr = t as JArray;
            // Non-string tokens are taken by their ToString text. JSON null entries and blank
            // strings are dropped.
            if (arr != null) foreach (JToken x in arr) { string s = x == null || x.Type == JTokenType.Null ? "" : x.ToString().Trim(); if (s.Length > 0) list.Add(s); }
            return list;
        }
        private static string JoinTokens(JToken t, string sep) { return string.Join(sep, JStrList(t).ToArray()); }

        /// <summary>留单时间格式化成贴纸里显示的 MM-dd HH:mm（解析失败原样返回）。</summary>
        internal static string FmtCupTime(string time)
        {
            if (string.IsNullOrEmpty(time)) return "";
            DateTime dt;
            // Parsing uses the invariant culture, so the result does not depend on the machine's
            // regional settings.
            if (DateTime.TryParse(time, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                return dt.ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            return time;
        }

        // ---------------- 厨打（按品类分流 + 自动打印）----------------

        /// <summary>把订单商品按各厨打机的品类分流并发送厨打票。
        ///   • 没解析到任何厨打机（委托为 null / JSON 空 / 解析异常）→ 直接返回，绝不抛异常。
        ///   • 订单商品走 CategoryOf(条码) 拿品类名；CategoryOf 为 null 或查不到时品类为空串。
        ///   • 每台厨打机按 KitchenRouter.Route 分到的 KitchenLine，调 KitchenTicket.Render 生成 ESC/POS 字节
        ///     流 → PrinterCodec.Encode 统一编码 → 经 ChannelOf 取出口发送。
        /// 与现有 ReceiptChannel/LabelChannel 互不影响：厨打走独立的 IPrinterChannel 出口。</summary>
        public void DispatchKitchen(JObject receipt)
        {
            try
            {
                Func<string> kitchenConfig = KitchenConfigProvider;
                if (kitchenConfig == null) return;
                // The config is fetched and parsed on every dispatch. If it yields no printers,
                // kitchen printing is off.
                List<KitchenPrinter> printers = KitchenRouter.Parse(kitchenConfig());
                if (printers.Count == 0) return;

                JArray arr = receipt["items"] as JArray;
                if (arr == null || arr.Count == 0) return;

                Func<string, string> catOf = CategoryOf;
                List<KitchenLine> all = new List<KitchenLine>();
                foreach (JToken tk in arr)
                {
                    JObject it = tk as JObject; if (it == null) continue;
                    string barcode = EscPos.Str(it, "barcode");
                    // Every object line is kept, even with no barcode or category, and Route
                    // decides which printer gets it. IsWeight is true only when the value is
                    // present, not JSON null, and converts to true.
                    all.Add(new KitchenLine
                    {
                        Name = EscPos.Str(it, "name"),
                        Qty = EscPos.Num(it, "qty"),
                        IsWeight = it["isWeight"] != null && it["isWeight"].Type != JTokenType.Null && it["isWeight"].Value<bool>(),
                        Category = catOf == null ? "" : (catOf(barcode) ?? ""),
                        Barcode = barcode
                    });
                }

                List<KitchenJob> jobs = KitchenRouter.Route(all, printers);
                foreach (KitchenJob job in jobs)
                {
                    try
                    {
                        // Rendering, encoding and sending are all inside this try, so a failure
                        // for one printer skips only that job.
                        byte[] esc = KitchenTicket.Render(receipt, job.Printer.Name, job.Lines, job.Printer.Format);
                        byte[] bytes = PrinterCodec.Encode(esc, Charset);
                        ChannelOf(job.Printer).Send(bytes);
                    }
                    catch (Exception) { } // 单台发送失败不影响剩余出口
                }
            }
            catch (Exception) { } // 永远吃掉异常：绝不冒泡给业务调用方
        }

        /// <summary>每台厨打机的出口：测试可由 KitchenChannelFactory 注入捕获器；
        /// 默认按 IP:端口 建 TCP 通道（超时 3 秒）。</summary>
        private IPrinterChannel ChannelOf(KitchenPrinter printer)
        {
            Func<KitchenPrinter, IPrinterChannel> f = KitchenChannelFactory;
            // Without a factory, each job gets a new TCP channel with a 3000 ms timeout.
            // Tcp9100Channel replaces a non-positive port with 9100.
            if (f == null)
                return new Tcp9100Channel(printer.Ip, printer.Port, 3000);
            return f(printer);
        }

        /// <summary>按 Charset 编码标签指令字符串（GBK 兼容中文品名）；编码名不识别退 UTF-8。</summary>
        private byte[] EncodeText(string text)
        {
            // GetEncoding throws for a name it does not recognise. The fallback still produces
            // bytes, as UTF-8.
            try { return Encoding.GetEncoding(Charset).GetBytes(text); }
            catch (Exception) { return Encoding.UTF8.GetBytes(text); }
        }

        private static bool Has(JObject o, string key)
        {
            // A key holding JSON null counts as absent.
            JToken t = o[key]; return t != null && t.Type != JTokenType.Null;
        }
    }
}
