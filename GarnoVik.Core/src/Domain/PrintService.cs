/*
 * Keeps printer records and per-category print rules in SQL tables, turns orders, shifts and
 * cup-sticker data into printable text, and sends that text to physical printers through queued
 * rows in print_jobs. The Enqueue and Test methods render the content first and insert it as a
 * pending job with AddJob. Dispatch then loads the job and its printer, builds ESC/POS or raw
 * label bytes, sends one payload per copy and writes done or failed back to the row. Order and
 * cup-sticker jobs are dispatched on the thread pool through SendBatch, which holds the HTTP
 * response for only a short budget. Flush and Retry re-send today's jobs and mark older ones
 * expired. PreviewReceipt changes shared config, printer and order rows for the length of one
 * render and restores them in a finally block.
 */
namespace GarnoVik.Core.Domain;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using GarnoVik.Core;
using GarnoVik.Core.Db;
using GarnoVik.Core.Http;
using GarnoVik.Core.Print;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class PrintService
{
    // 结账/改单后自动发印不得卡住 HTTP 主线程（最多等 200ms 再回前端）
    private const int AutoSendBudgetMs = 200;
    /// <summary>
    /// Name given to the second of the three demo lines that PreviewReceipt inserts, so the preview
    /// shows one item with a remark.
    /// </summary>
    private const string PreviewDishName = "预览测试菜";

    /// <summary>
    /// Lists every printer, enabled or not, ordered by kind and then id. Each row becomes a JSON
    /// object with an added kindText, and any kind KindText does not recognise gets the kitchen
    /// label.
    /// </summary>
    public static JArray Printers(ApiContext ctx)
    {
        Rows rows = ctx.Db.Db().Query("SELECT * FROM printers ORDER BY kind, id");
        JArray data = new JArray();
        foreach (Row r in rows)
        {
            JObject o = Biz.Dict(r);
            o["kindText"] = KindText(r.GetString("kind"));
            data.Add(o);
        }
        return data;
    }

    /// <summary>
    /// Inserts a printer when id is 0 or missing and updates it otherwise. An id with no matching
    /// row updates nothing, yet that id is still returned and logged.
    /// </summary>
    public static JObject SavePrinter(ApiRequest req, ApiContext ctx)
    {
        ISqlDatabase db = ctx.Db.Db();
        long id = Biz.L(req, "id", 0L);
        string name = Biz.S(req, "name");
        // Name and target are the only fields that are rejected when blank. Every other field has
        // a default.
        if (name.Length == 0)
        {
            throw ApiException.BadRequest("打印机名称不能为空");
        }
        string kind = Biz.S(req, "kind", "kitchen");
        // An unknown kind is not rejected. It is silently stored as kitchen, so a typo moves the
        // printer into the kitchen fallback that PrintersForCategory uses.
        if (kind != "front" && kind != "kitchen" && kind != "bar" && kind != "label")
        {
            kind = "kitchen";
        }
        string channel = Biz.S(req, "channel", "winspool");
        // Channels outside the three known values are stored as winspool. ChannelOf relies on this
        // set when it picks the transport.
        if (channel != "winspool" && channel != "tcp" && channel != "port")
        {
            channel = "winspool";
        }
        string target = Biz.S(req, "target");
        if (target.Length == 0)
        {
            throw ApiException.BadRequest("请填写打印机名称（驱动）或 IP / 端口");
        }
        // Neither value is range-checked here. Dispatch treats copies below 1 as one copy, and the
        // renderers give 32 columns to a paper width of 58 and 48 columns to any other value.
        int paperWidth = (int)Biz.L(req, "paperWidth", 80L);
        int copies = (int)Biz.L(req, "copies", 1L);
        bool enabled = Biz.B(req, "enabled", true);
        if (id > 0)
        {
            db.Exec("UPDATE printers SET name = ?, kind = ?, channel = ?, target = ?, paper_width = ?, copies = ?, enabled = ? WHERE id = ?",
                name, kind, channel, target, paperWidth, copies, enabled ? 1 : 0, id);
        }
        else
        {
            db.Exec("INSERT INTO printers(name, kind, channel, target, paper_width, copies, enabled, create_time) VALUES(?,?,?,?,?,?,?,?)",
                name, kind, channel, target, paperWidth, copies, enabled ? 1 : 0, Biz.Now());
            // LastInsertId is read right after the INSERT on the same handle, before any other
            // statement can change it.
            id = db.LastInsertId();
        }
        // The audit entry records the operator, the printer name and the kind/channel/target
        // triple.
        Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "print.printer", name, kind + "/" + channel + "/" + target);
        return new JObject { ["id"] = id };
    }

    /// <summary>
    /// Deletes the printer and then every rule that points at it. Jobs that still reference the id
    /// are kept, and Dispatch marks them failed with the printer-deleted message when they are sent
    /// again.
    /// </summary>
    public static void DeletePrinter(ApiContext ctx, long id)
    {
        ISqlDatabase db = ctx.Db.Db();
        db.Exec("DELETE FROM printers WHERE id = ?", id);
        db.Exec("DELETE FROM print_rules WHERE printer_id = ?", id);
    }

    private static string KindText(string kind)
    {
        // Anything other than front, bar or label, including null, maps to the kitchen label. This
        // matches the coercion in SavePrinter.
        switch (kind)
        {
            case "front": return "前台小票";
            case "bar": return "吧台";
            case "label": return "条码杯贴";
            default: return "后厨";
        }
    }

    // ----- 出品规则 -----

    public static JArray Rules(ApiContext ctx)
    {
        // The left joins keep rules whose category or printer has been deleted, showing empty
        // names. Rows are sorted by the category's sort_no so the list follows the menu order.
        return Biz.Array(ctx.Db.Db().Query("SELECT r.*, IFNULL(c.name,'') AS category_name, IFNULL(p.name,'') AS printer_name, IFNULL(p.kind,'') AS printer_kind FROM print_rules r LEFT JOIN categories c ON c.id = r.category_id LEFT JOIN printers p ON p.id = r.printer_id ORDER BY c.sort_no, r.category_id, r.id"));
    }

    /// <summary>
    /// Replaces the whole printer set for one category. All existing rules for the category are
    /// deleted first, then one rule is inserted per accepted id.
    /// </summary>
    public static JObject SaveRule(ApiRequest req, ApiContext ctx)
    {
        ISqlDatabase db = ctx.Db.Db();
        long categoryId = Biz.L(req, "categoryId", 0L);
        if (categoryId <= 0)
        {
            throw ApiException.BadRequest("请选择分类");
        }
        // When printerIds is missing or is not a JSON array, printerIds is null. The delete still
        // runs, so the call clears the category's rules and returns count 0.
        JToken p = req.Body["printerIds"];
        JArray printerIds = p as JArray;
        db.Exec("DELETE FROM print_rules WHERE category_id = ?", categoryId);
        int count = 0;
        if (printerIds != null)
        {
            foreach (JToken item in printerIds)
            {
                long pid;
                // Ids are parsed from their text, so 3 and "3" are both accepted. Zero, negative
                // and non-numeric entries are skipped, and the printer id is not checked against
                // the printers table.
                if (long.TryParse(item.ToString(), out pid) && pid > 0)
                {
                    // count goes up once for every accepted id, repeats included. It is not the
                    // number of rows the INSERT OR IGNORE actually added.
                    db.Exec("INSERT OR IGNORE INTO print_rules(category_id, printer_id, enabled) VALUES(?,?,1)", categoryId, pid);
                    count++;
                }
            }
        }
        Biz.Log(ctx, ApiServer.OperatorOf(req, ctx), "print.rule", categoryId.ToString(), count + " 台");
        return new JObject { ["count"] = count };
    }

    // 订单入队。kind: order 新菜厨房单 / remind 催菜单 / checkout 结账单（checkout=true 同结账单）
    public static JObject EnqueueOrder(ApiContext ctx, string orderNo, string kind, bool checkout)
    {
        ISqlDatabase db = ctx.Db.Db();
        // First() yields null when no order has this number, and that becomes a 404 before
        // anything is queued.
        Row order = db.Query("SELECT * FROM orders WHERE order_no = ?", orderNo).First();
        if (order == null)
        {
            throw ApiException.NotFound("订单不存在");
        }
        JObject res = new JObject();
        res["queued"] = 0;
        // The batch collects background dispatches. Its time budget starts here, so the time spent
        // rendering and inserting jobs counts against the wait as well.
        SendBatch batch = new SendBatch();
        // Either signal selects the receipt path, even when kind says order or remind.
        if ("checkout".Equals(kind) || checkout)
        {
            // Receipts always go to the lowest-id enabled front printer. Without one, nothing is
            // queued and the response carries only a message.
            Row front = FirstPrinter(db, "front");
            if (front == null)
            {
                res["message"] = "未配置前台小票机";
                return res;
            }
            // The text is rendered now and stored in the job row. Later retries resend this same
            // snapshot even if the order changes afterwards.
            string content = RenderReceipt(ctx, orderNo);
            long jobId = AddJob(db, orderNo, front.GetLong("id"), "checkout", content);
            res["queued"] = 1;
            res["receiptJobId"] = jobId;
            batch.Add(ctx, jobId);
            // Only a settled order is marked printed. A pre-bill printed for an open order leaves
            // print_state as it was.
            if ("settled".Equals(order.GetString("status")))
            {
                db.Exec("UPDATE orders SET print_state = 'printed', update_time = ? WHERE id = ?",
                    Biz.Now(), order.GetLong("id"));
            }
            // The wait is capped by AutoSendBudgetMs. Dispatches still running when it returns
            // finish on the thread pool and record their own outcome in print_jobs.
            batch.WaitForBudget();
            return res;
        }
        // 厨房单：催菜只出未完成的；正常下单只出没打印过的
        string itemCond = "remind".Equals(kind) ? " AND i.status IN ('pending','making')" : " AND IFNULL(i.printed,0) = 0";
        // Cancelled lines never print. Apart from that, the item condition above chooses between
        // unfinished lines for a reminder and never-printed lines for a normal order. A missing
        // category makes print_target default to kitchen, and the dish and category print modes
        // are fetched so that EffMode can resolve them.
        Rows items = db.Query("SELECT i.*, IFNULL(c.print_target,'kitchen') AS print_target, IFNULL(c.print_mode,'') AS cat_print_mode, IFNULL(d.print_mode,'') AS dish_print_mode, IFNULL(d.print_printer,0) AS dish_print_printer FROM order_items i LEFT JOIN categories c ON c.id = i.category_id LEFT JOIN dishes d ON d.id = i.dish_id WHERE i.order_id = ? AND i.status <> 'cancelled'" + itemCond + " ORDER BY i.seq",
            order.GetLong("id"));
        // Nothing is queued and no flags are changed when the filter leaves no lines.
        if (items.Count == 0)
        {
            res["message"] = "没有需要打印的菜品";
            return res;
        }
        Dictionary<string, List<Row>> groups = new Dictionary<string, List<Row>>();
        List<string> groupOrder = new List<string>();
        foreach (Row it in items)
        {
            // Only the values item and none change grouping. An empty mode, category, or any other
            // value is handled as a category ticket.
            string mode = EffMode(it);
            if ("none".Equals(mode, StringComparison.Ordinal))
            {
                // Skipped lines get no job, but the non-reminder update below still marks them
                // printed.
                continue;
            }
            // A line can fan out to several printers, each of which gets its own copy of the line
            // in its own group.
            List<Row> prs = PrintersForItem(db, it);
            if (prs.Count == 0)
            {
                // 没配打印机 → 归入「0#c」组，后面建任务时直接标失败
                AddGroup(groups, groupOrder, "0#c", it);
            }
            else
            {
                foreach (Row p in prs)
                {
                    long pid = p.GetLong("id");
                    // Printer ids come from database rows, so pid is positive here and the check
                    // only protects against a zero id.
                    string key = pid.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + ("item".Equals(mode, StringComparison.Ordinal) && pid > 0 ? "#i#" + it.GetLong("id").ToString(System.Globalization.CultureInfo.InvariantCulture) : "#c");
                    AddGroup(groups, groupOrder, key, it);
                }
            }
        }
        int jobCount = 0;
        foreach (String key in groupOrder)
        {
            // Each group becomes exactly one job.
            List<Row> ln = groups[key];
            long printerId = 0;
            // The printer id is the text before the first '#'. The "0#c" group parses to 0.
            long.TryParse(key.Split('#')[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out printerId);
            // The first line of the group decides the ticket title and the failure text. A printer
            // group that mixes kitchen and bar lines is therefore titled after whichever line came
            // first.
            string target = ln[0].GetString("print_target");
            string content = RenderKitchen(order, ln, kind, target);
            // Tickets from this path are stored as remind or order. Checkout kind returned
            // earlier.
            long jobId = AddJob(db, orderNo, printerId, "remind".Equals(kind) ? "remind" : "order", content);
            jobCount++;
            // Jobs without a printer are never dispatched. They are kept and marked failed at
            // once, so they count toward the failure banner in Failures.
            if (printerId > 0)
            {
                batch.Add(ctx, jobId);
            }
            else
            {
                db.Exec("UPDATE print_jobs SET state = 'failed', error = ? WHERE id = ?", "未配置" + ("bar".Equals(target) ? "吧台" : "后厨") + "打印机", jobId);
            }
        }
        // Reminders leave the printed flags alone, so sending the same reminder twice prints the
        // same lines again. A normal order marks every unprinted, uncancelled line printed,
        // including lines skipped by mode none, so the next order call sends only lines added
        // after this one.
        if (!"remind".Equals(kind))
        {
            db.Exec("UPDATE order_items SET printed = 1 WHERE order_id = ? AND IFNULL(printed,0) = 0 AND status <> 'cancelled'",
                order.GetLong("id"));
            db.Exec("UPDATE orders SET print_state = 'printed', update_time = ? WHERE id = ?", Biz.Now(), order.GetLong("id"));
        }
        batch.WaitForBudget();
        // The count includes jobs that failed for lack of a printer but excludes lines skipped by
        // mode none.
        res["queued"] = jobCount;
        return res;
    }

    /// <summary>
    /// Unlike the order path, the shift slip is sent synchronously on the calling thread, so the
    /// request waits for the whole send. queued is 1 whether or not Dispatch succeeded, and the job
    /// row holds the real outcome.
    /// </summary>
    public static JObject EnqueueShift(ApiContext ctx, string shiftNo)
    {
        ISqlDatabase db = ctx.Db.Db();
        Row front = FirstPrinter(db, "front");
        JObject res = new JObject();
        if (front == null)
        {
            res["queued"] = 0;
            res["message"] = "未配置前台小票机";
            return res;
        }
        string content = RenderShift(ctx, shiftNo);
        long jobId = AddJob(db, shiftNo, front.GetLong("id"), "shift", content);
        Dispatch(ctx, jobId);
        res["queued"] = 1;
        return res;
    }

    // ----- 内部工具：入队 / 选机 / 渲染 -----

    private static long AddJob(ISqlDatabase db, string orderNo, long printerId, string kind, string content)
    {
        // A null number is stored as an empty string. Every job starts pending with a retry count
        // of 0 and has no finish time until Dispatch writes one.
        db.Exec("INSERT INTO print_jobs(order_no, printer_id, job_kind, content, state, retry, create_time) VALUES(?,?,?,?,'pending',0,?)",
            orderNo == null ? "" : orderNo, printerId, kind, content, Biz.Now());
        return db.LastInsertId();
    }

    /// <summary>
    /// Returns the lowest-id enabled printer of that kind, or null. Receipts, shift slips, drawer
    /// opening, cup stickers and the kitchen fallback all depend on this single choice.
    /// </summary>
    private static Row FirstPrinter(ISqlDatabase db, string kind)
    {
        return db.Query("SELECT * FROM printers WHERE kind = ? AND enabled = 1 ORDER BY id LIMIT 1", kind).First();
    }

    /// <summary>
    /// Explicit rules win. They need both the rule and the printer enabled and are returned in
    /// printer-id order. Only when no rule matches does the category fall back to the first enabled
    /// printer whose kind equals its print_target, with null meaning kitchen. The list is empty
    /// when even that fallback is missing.
    /// </summary>
    private static List<Row> PrintersForCategory(ISqlDatabase db, long categoryId, string printTarget)
    {
        List<Row> list = new List<Row>();
        foreach (Row r in db.Query("SELECT p.* FROM print_rules r JOIN printers p ON p.id = r.printer_id WHERE r.category_id = ? AND r.enabled = 1 AND p.enabled = 1 ORDER BY p.id",
            categoryId))
        {
            list.Add(r);
        }
        if (list.Count == 0)
        {
            Row fallback = FirstPrinter(db, printTarget == null ? "kitchen" : printTarget);
            if (fallback != null)
            {
                list.Add(fallback);
            }
        }
        return list;
    }

    /// <summary>
    /// The key is added to the order list only the first time it is seen, so later lines join an
    /// existing ticket without moving it.
    /// </summary>
    private static void AddGroup(Dictionary<string, List<Row>> groups, List<string> order, string key, Row it)
    {
        List<Row> l;
        if (!groups.TryGetValue(key, out l))
        {
            l = new List<Row>();
            groups[key] = l;
            order.Add(key);
        }
        l.Add(it);
    }

    // 菜品专属打印方式：'' 继承分类 / 'none' 不出单 / 'item' 独立出单 / 'category' 分组
    private static String EffMode(Row it)
    {
        // A dish mode that is non-blank after trimming overrides the category mode. Otherwise the
        // category mode is used, which may itself be an empty string.
        string m = (it.GetString("dish_print_mode") ?? "").Trim();
        if (m.Length == 0)
        {
            m = (it.GetString("cat_print_mode") ?? "").Trim();
        }
        return m;
    }

    /// <summary>
    /// A dish-specific printer replaces every category rule, but only while that printer row exists
    /// and is enabled. Otherwise the line falls back to the category rules and the kitchen or bar
    /// fallback.
    /// </summary>
    private static List<Row> PrintersForItem(ISqlDatabase db, Row it)
    {
        long dishPrinter = it.GetLong("dish_print_printer");
        if (dishPrinter > 0)
        {
            Row p = db.Query("SELECT * FROM printers WHERE id = ? AND enabled = 1", dishPrinter).First();
            if (p != null)
            {
                return new List<Row> { p };
            }
        }
        return PrintersForCategory(db, it.GetLong("category_id"), it.GetString("print_target"));
    }

    // 派发一张票到打印机：按份数发送，结果写回 print_jobs
    public static bool Dispatch(ApiContext ctx, long jobId)
    {
        // Sends the job regardless of its current state, so a done job can be sent again. Callers
        // decide which jobs to pass in.
        ISqlDatabase db = ctx.Db.Db();
        // An unknown job id returns false without writing anything.
        Row job = db.Query("SELECT * FROM print_jobs WHERE id = ?", jobId).First();
        if (job == null)
        {
            return false;
        }
        // A job whose printer row is gone is marked failed with a fixed message and a finish time,
        // without raising its retry count.
        Row printer = db.Query("SELECT * FROM printers WHERE id = ?", job.GetLong("printer_id")).First();
        if (printer == null)
        {
            db.Exec("UPDATE print_jobs SET state = 'failed', error = ?, finish_time = ? WHERE id = ?",
                "打印机已删除，请重新配置", Biz.Now(), jobId);
            return false;
        }
        try
        {
            // A null content sends only the printer framing bytes.
            string content = job.GetString("content") ?? "";
            string jobKind = job.GetString("job_kind") ?? "";
            // 标签机与杯贴 / 价目表按标签机字符集直发，其余走 ESC/POS
            byte[] payload = IsRawLabel(printer.GetString("kind"), jobKind)
                ? RawLabelBytes(ctx, content)
                : EscPosPayload(ctx, content);
            // Math.Max makes 0 or a negative count send one copy. A count of 3 sends the same
            // payload three times on one channel.
            int copies = printer.GetInt("copies");
            IPrinterChannel channel = ChannelOf(printer);
            for (int i = 0; i < Math.Max(1, copies); i++)
            {
                // If a later copy throws, the earlier copies have already printed. The job is then
                // marked failed, and a retry sends all copies again.
                channel.Send(payload);
            }
            // Success clears any error left by an earlier failure.
            db.Exec("UPDATE print_jobs SET state = 'done', error = '', finish_time = ? WHERE id = ?", Biz.Now(), jobId);
            return true;
        }
        catch (Exception e)
        {
            // Any exception from encoding, channel creation or sending lands here. The shortened
            // message is stored, retry goes up by one and false is returned, so no exception
            // reaches the caller.
            db.Exec("UPDATE print_jobs SET state = 'failed', error = ?, retry = retry + 1, finish_time = ? WHERE id = ?",
                Short(e.Message), Biz.Now(), jobId);
            return false;
        }
    }

    private static String Short(String s)
    {
        // A null or empty message is replaced by a fixed text, so the error column never stays
        // blank on failure.
        if (string.IsNullOrEmpty(s))
        {
            return "打印失败（打印机未响应）";
        }
        // Line breaks become spaces so the error stays on one line in job lists. The text is then
        // cut to AutoSendBudgetMs characters: a 250-character message keeps its first 200.
        s = s.Replace("\r", " ").Replace("\n", " ").Trim();
        return s.Length > AutoSendBudgetMs ? s.Substring(0, AutoSendBudgetMs) : s;
    }

    // 标签机，或杯贴 / 价目表任务，走标签指令直发
    private static bool IsRawLabel(string printerKind, string jobKind)
    {
        // A label printer sends every job raw, including test pages. Cup and price jobs are sent
        // raw even when their printer is not a label printer.
        return "label".Equals(printerKind) || "cup".Equals(jobKind) || "price".Equals(jobKind);
    }

    // 按 label_charset 转码（默认 GBK）
    private static byte[] RawLabelBytes(ApiContext ctx, String content)
    {
        // Raw mode adds no init, feed or cut bytes. The text goes to PrinterCodec as UTF-8 bytes
        // together with the configured charset name.
        string cs = Biz.Cfg(ctx, "label_charset", "");
        return PrinterCodec.Encode(System.Text.Encoding.UTF8.GetBytes(content), string.IsNullOrEmpty(cs) ? "GBK" : cs);
    }

    // ESC/POS 载荷：编码按设置里的 printer_charset（默认 GBK）。
    // `[[B]]文字[[/B]]` 之间的文字双倍放大，无标记的部分按正常字号打印。
    private static byte[] EscPosPayload(ApiContext ctx, string content)
    {
        string cs = Biz.Cfg(ctx, "printer_charset", "");
        if (string.IsNullOrEmpty(cs))
        {
            cs = "GBK";
        }
        // Init always comes first and feed plus cut always come last. Empty content skips the loop
        // and yields only those framing bytes.
        List<byte[]> parts = new List<byte[]>();
        parts.Add(EscPos.Init());
        int idx = 0;
        // Walks the text marker by marker. For "A[[B]]B1[[/B]]C", "A" is encoded normally, then
        // the 5-character opener is found at 1 and the 6-character closer at 8. That makes "B1"
        // double size between DoubleSize and NormalSize, idx moves to 14 and "C" is encoded
        // normally.
        while (idx < content.Length)
        {
            int bStart = content.IndexOf("[[B]]", idx, StringComparison.Ordinal);
            if (bStart < 0)
            {
                // No opener is left, so the rest goes out in normal size. A stray closer without
                // an opener is printed as literal text here.
                parts.Add(PrinterCodec.Encode(System.Text.Encoding.UTF8.GetBytes(content.Substring(idx)), cs));
                break;
            }
            if (bStart > idx)
            {
                parts.Add(PrinterCodec.Encode(System.Text.Encoding.UTF8.GetBytes(content.Substring(idx, bStart - idx)), cs));
            }
            int bEnd = content.IndexOf("[[/B]]", bStart + "[[B]]".Length, StringComparison.Ordinal);
            // An opener without a closer prints the rest of the text, the literal marker included,
            // in normal size.
            if (bEnd < 0)
            {
                parts.Add(PrinterCodec.Encode(System.Text.Encoding.UTF8.GetBytes(content.Substring(bStart)), cs));
                break;
            }
            parts.Add(EscPos.Concat(new byte[][] {
                EscPos.DoubleSize(),
                PrinterCodec.Encode(System.Text.Encoding.UTF8.GetBytes(content.Substring(bStart + "[[B]]".Length, bEnd - bStart - "[[B]]".Length)), cs),
                EscPos.NormalSize()
            }));
            idx = bEnd + "[[/B]]".Length;
        }
        parts.Add(EscPos.Feed(3));
        parts.Add(EscPos.Cut());
        return EscPos.Concat(parts.ToArray());
    }

    // 仅供无头测试：返回 EscPosPayload 的字节（不暴露其余逻辑）。
    internal static byte[] EscPosPayloadForTest(ApiContext ctx, String content)
    {
        return EscPosPayload(ctx, content);
    }

    // 通道工厂（测试可注入）。Winspool / Tcp9100 / Port 三种均支持。
    internal static Func<Row, IPrinterChannel> ChannelFactory;
    /// <summary>
    /// When the test hook is set it builds the channel for every printer, drawer opening included.
    /// The field is read into a local once so the null check and the call see the same delegate.
    /// Otherwise tcp uses Tcp9100Channel with KitchenRouter.DefaultPort and 3000 as its last
    /// argument, port uses PortChannel, and anything else, null included, uses WinspoolChannel.
    /// </summary>
    static IPrinterChannel ChannelOf(Row printer)
    {
        Func<Row, IPrinterChannel> f = ChannelFactory;
        if (f != null)
        {
            return f(printer);
        }
        string channel = printer.GetString("channel") ?? "winspool";
        string target = printer.GetString("target") ?? "";
        if ("tcp".Equals(channel))
        {
            return new Tcp9100Channel(target, KitchenRouter.DefaultPort, 3000);
        }
        if ("port".Equals(channel))
        {
            return new PortChannel(target);
        }
        return new WinspoolChannel(target);
    }

    // 补打：把 pending 的任务（最多 50 条）再派一次；不是今天产生的标 'expired'，不再补出。
    public static JObject Flush(ApiContext ctx)
    {
        // Only pending rows are picked, 50 per call and oldest id first, so failed jobs stay
        // failed until Retry resets them. Each Dispatch moves its job out of pending, so repeated
        // calls work through a longer backlog.
        ISqlDatabase db = ctx.Db.Db();
        Rows rows = db.Query("SELECT id, create_time FROM print_jobs WHERE state = 'pending' ORDER BY id LIMIT 50");
        int sent = 0;
        int failed = 0;
        int expired = 0;
        foreach (Row j in rows)
        {
            long id = j.GetLong("id");
            // Jobs created before today are never sent. They are marked expired and counted
            // separately.
            if (!IsToday(j.GetString("create_time")))
            {
                MarkExpired(db, id);
                expired++;
            }
            else if (Dispatch(ctx, id))
            {
                sent++;
            }
            else
            {
                failed++;
            }
        }
        JObject o = new JObject();
        o["sent"] = sent;
        o["failed"] = failed;
        o["expired"] = expired;
        return o;
    }

    // create_time 的日期是否为今天
    private static bool IsToday(string createTime)
    {
        // Compares the date part of the stored time with today's date as exact strings, so both
        // sides must use the same date format.
        return string.Equals(Biz.DateOf(createTime), Biz.Today(), StringComparison.Ordinal);
    }

    private static void MarkExpired(ISqlDatabase db, long id)
    {
        // Only the state and finish time change. The error text and retry count are kept for
        // display.
        db.Exec("UPDATE print_jobs SET state = 'expired', finish_time = ? WHERE id = ?", Biz.Now(), id);
    }

    public static JArray Jobs(ApiContext ctx, ApiRequest req)
    {
        ISqlDatabase db = ctx.Db.Db();
        // The state parameter takes a comma-separated list. A missing value or "all" means no
        // filter, and "all" inside the list is dropped.
        string state = req.QueryParam("state");
        List<object> args = new List<object>();
        StringBuilder sql = new StringBuilder("SELECT j.*, IFNULL(p.name,'') AS printer_name, IFNULL(p.kind,'') AS printer_kind FROM print_jobs j LEFT JOIN printers p ON p.id = j.printer_id WHERE 1 = 1");
        if (!string.IsNullOrEmpty(state) && !"all".Equals(state))
        {
            string[] parts = state.Split(',');
            List<String> stateList = new List<String>();
            foreach (string t in parts)
            {
                string s = t.Trim();
                if (s.Length > 0 && !"all".Equals(s))
                {
                    stateList.Add(s);
                }
            }
            // "failed" produces "j.state = ?" and "failed, pending" produces "j.state IN (?, ?)".
            // Values are always bound as parameters. A list such as "," that trims to nothing adds
            // no filter.
            if (stateList.Count == 1)
            {
                sql.Append(" AND j.state = ?");
                args.Add(stateList[0]);
            }
            else if (stateList.Count > 1)
            {
                sql.Append(" AND j.state IN (");
                for (int i = 0; i < stateList.Count; i++)
                {
                    sql.Append(i > 0 ? ", ?" : "?");
                    args.Add(stateList[i]);
                }
                sql.Append(")");
            }
        }
        // The limit comes from Biz.PageSize with a default of 100, and rows come newest first.
        sql.Append(" ORDER BY j.id DESC LIMIT ?");
        args.Add(Biz.PageSize(req, 100));
        Rows rows = db.Query(sql.ToString(), args.ToArray());
        JArray list = new JArray();
        foreach (Row r in rows)
        {
            JObject o = Biz.Dict(r);
            o["jobKindText"] = JobKindText(r.GetString("job_kind"));
            // The content is dropped to keep the list small. JobContent returns it for a single
            // job.
            o.Remove("content");
            list.Add(o);
        }
        return list;
    }

    // 失败横幅：count = id 大于已忽略最大 id（config.print_fail_ignored_max_id）的 failed 数；
    // maxId 为当前最大 failed id。之后再有新的 failed，计数重新出现。
    public static JObject Failures(ApiContext ctx, ApiRequest req)
    {
        ISqlDatabase db = ctx.Db.Db();
        long ignored = 0;
        // A missing or unparseable config value makes TryParse yield 0, so every failed job
        // counts.
        long.TryParse((Biz.Cfg(ctx, "print_fail_ignored_max_id", "0") ?? "0").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ignored);
        JObject o = new JObject();
        // count covers only failed ids above the dismissed mark. With mark 120 and failed ids 118,
        // 121 and 125, count is 2 and maxId is 125.
        o["count"] = Biz.Long(db, "SELECT COUNT(1) FROM print_jobs WHERE state = 'failed' AND id > ?", ignored);
        o["maxId"] = Biz.Long(db, "SELECT IFNULL(MAX(id), 0) FROM print_jobs WHERE state = 'failed'");
        o["ignoredMaxId"] = ignored;
        return o;
    }

    // 关横幅：把当前最大 failed id 写进 config，之后 Failures 只计更新的失败
    public static JObject DismissFailures(ApiContext ctx, ApiRequest req)
    {
        ISqlDatabase db = ctx.Db.Db();
        // With no failed jobs the mark becomes 0, so every later failure shows up in the count.
        long maxId = Biz.Long(db, "SELECT IFNULL(MAX(id), 0) FROM print_jobs WHERE state = 'failed'");
        Biz.SetCfg(ctx, "print_fail_ignored_max_id", maxId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        JObject o = new JObject();
        o["ok"] = true;
        o["ignoredMaxId"] = maxId;
        return o;
    }

    private static string JobKindText(string kind)
    {
        // The order kind, the price kind and unknown kinds all fall to the default kitchen text.
        switch (kind)
        {
            case "remind": return "催菜";
            case "checkout": return "结账单";
            case "cup": return "杯贴";
            case "test": return "测试页";
            case "shift": return "交班单";
            case "reprint": return "补打";
            default: return "后厨单";
        }
    }

    /// <summary>
    /// Returns the full job row, content included, with a 404 for an unknown id.
    /// </summary>
    public static JObject JobContent(ApiContext ctx, long id)
    {
        Row r = ctx.Db.Db().Query("SELECT * FROM print_jobs WHERE id = ?", id).First();
        if (r == null)
        {
            throw ApiException.NotFound("打印任务不存在");
        }
        JObject o = Biz.Dict(r);
        o["jobKindText"] = JobKindText(r.GetString("job_kind"));
        return o;
    }

    public static JObject Retry(ApiContext ctx, ApiRequest req)
    {
        ISqlDatabase db = ctx.Db.Db();
        // An id selects a single-job retry. Without one, the call falls through to Flush.
        long id = Biz.L(req, "id", 0L);
        if (id > 0)
        {
            JObject res = new JObject();
            res["id"] = id;
            Row r = db.Query("SELECT * FROM print_jobs WHERE id = ?", id).First();
            if (r == null)
            {
                res["ok"] = false;
                return res;
            }
            // The same today-only rule as Flush applies. An old job is marked expired, and ok
            // false is returned with expired true.
            if (!IsToday(r.GetString("create_time")))
            {
                MarkExpired(db, id);
                res["ok"] = false;
                res["expired"] = true;
                res["message"] = "这张票不是今天产生的，已标过期不再补打";
                return res;
            }
            // The job goes back to pending before sending, so it still counts as pending if the
            // send does not finish. Any state, done included, can be resent this way.
            db.Exec("UPDATE print_jobs SET state = 'pending' WHERE id = ?", id);
            res["ok"] = Dispatch(ctx, id);
            return res;
        }
        return Flush(ctx);
    }

    public static JObject CleanJobs(ApiContext ctx, ApiRequest req)
    {
        ISqlDatabase db = ctx.Db.Db();
        // Deletes every job dated before today by comparing the first ten characters as strings,
        // which sorts correctly only with zero-padded year-first dates. A null create_time becomes
        // an empty string, which sorts before any date, so that row is deleted too. The response
        // holds the number of deleted rows.
        int deleted = db.Exec("DELETE FROM print_jobs WHERE IFNULL(SUBSTR(create_time, 1, 10), '') < ?", Biz.Today());
        JObject o = new JObject();
        o["deleted"] = deleted;
        return o;
    }

    public static JObject TestPrint(ApiContext ctx, ApiRequest req)
    {
        ISqlDatabase db = ctx.Db.Db();
        long id = Biz.L(req, "id", 0L);
        // An explicit id uses that printer even if it is disabled. Without an id the first enabled
        // front printer is used.
        Row printer = id > 0 ? db.Query("SELECT * FROM printers WHERE id = ?", id).First() : FirstPrinter(db, "front");
        if (printer == null)
        {
            throw ApiException.BadRequest("还没有配置打印机");
        }
        // A printer set to 58 gets 32 columns, and any other width gets 48.
        int width = printer.GetInt("paper_width") == 58 ? 32 : 48;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(EscPos.Center("打印测试", width));
        sb.AppendLine("店名: " + Biz.ShopName(ctx));
        sb.AppendLine("打印机: " + printer.GetString("name"));
        sb.AppendLine("通道: " + printer.GetString("channel") + " " + printer.GetString("target"));
        sb.AppendLine("时间: " + Biz.Now());
        sb.AppendLine(EscPos.Repeat('-', width));
        sb.AppendLine(EscPos.Center("测试成功", width));
        // The job has no order number. On a label printer IsRawLabel sends this text without
        // ESC/POS framing.
        long jobId = AddJob(db, "", printer.GetLong("id"), "test", sb.ToString());
        // The send is synchronous, and the job is read back so the response can show the error
        // text Dispatch stored.
        bool ok = Dispatch(ctx, jobId);
        Row job = db.Query("SELECT * FROM print_jobs WHERE id = ?", jobId).First();
        JObject res = new JObject();
        res["ok"] = ok;
        res["error"] = job == null ? "" : job.GetString("error");
        res["printer"] = printer.GetString("name");
        return res;
    }

    // 标签机测试：取 id 指定的标签机（没有则取 kind=label 的第一台已启用机），按指定
    // 设计（formatId，空=默认杯贴设计）渲染示例杯贴，入队 + 派发。
    public static JObject TestPrintLabel(ApiContext ctx, ApiRequest req)
    {
        ISqlDatabase db = ctx.Db.Db();
        long id = Biz.L(req, "id", 0L);
        // An explicit id is used whether or not that printer is enabled or is a label printer.
        Row printer = id > 0 ? db.Query("SELECT * FROM printers WHERE id = ?", id).First() : FirstPrinter(db, "label");
        if (printer == null)
        {
            throw ApiException.BadRequest("还没有配置条码打印机（在「系统设置→条码打印机」选好保存再试）");
        }
        // Fixed sample data with the same values as CupSample. The time is the current time on the
        // server.
        JObject s = new JObject();
        s["pickup"] = "A01";
        s["item"] = "测试奶茶 大杯";
        s["remark"] = "少冰 / 三分糖";
        s["price"] = 12d;
        s["unit"] = "杯";
        s["barcode"] = "QD-TEST-0001";
        s["time"] = DateTime.Now.ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // An empty formatId makes CupFormat fall back to the first cup design.
        string content = RenderCup(ctx, s, Biz.S(req, "formatId", ""));
        long jobId = AddJob(db, "", printer.GetLong("id"), "cup", content);
        bool ok = Dispatch(ctx, jobId);
        Row job = db.Query("SELECT * FROM print_jobs WHERE id = ?", jobId).First();
        JObject res = new JObject();
        res["ok"] = ok;
        res["error"] = job == null ? "" : job.GetString("error");
        res["printer"] = printer.GetString("name");
        // Reports the protocol that RenderCup chose, so the caller can tell TSPL output from CPCL
        // output.
        res["protocol"] = Protocol(ctx);
        return res;
    }

    // 杯贴：按 cup_sticker 配置为订单入队杯贴（按商品每杯一张，或按单一张）。
    public static JObject EnqueueCupStickers(ApiContext ctx, string orderNo)
    {
        ISqlDatabase db = ctx.Db.Db();
        JObject res = new JObject();
        res["queued"] = 0;
        // cup_sticker is a JSON object. An empty value, unparseable JSON and enabled set off each
        // return a message with queued 0 and do not throw.
        string stickerJson = Biz.Cfg(ctx, "cup_sticker", "");
        if (stickerJson.Length == 0)
        {
            res["message"] = "未启用杯贴";
            return res;
        }
        JObject sticker;
        try
        {
            sticker = JObject.Parse(stickerJson);
        }
        catch (Exception)
        {
            res["message"] = "杯贴配置格式错误";
            return res;
        }
        if (!Biz.JOn(sticker, "enabled"))
        {
            res["message"] = "未启用杯贴";
            return res;
        }
        // The order is looked up only after the config checks, so with stickers off a wrong order
        // number returns a message instead of a 404.
        Row order = db.Query("SELECT * FROM orders WHERE order_no = ?", orderNo).First();
        if (order == null)
        {
            throw ApiException.NotFound("订单不存在");
        }
        Row printer = FirstPrinter(db, "label");
        if (printer == null)
        {
            res["message"] = "未配置条码打印机";
            return res;
        }
        // A line without a dish row defaults print_label to 1, so it is eligible.
        Rows items = db.Query("SELECT i.*, IFNULL(c.name,'') AS category_name, IFNULL(d.print_label,1) AS print_label FROM order_items i LEFT JOIN categories c ON c.id = i.category_id LEFT JOIN dishes d ON d.id = i.dish_id WHERE i.order_id = ? AND i.status <> 'cancelled' ORDER BY i.seq, i.id",
            order.GetLong("id"));
        List<string> scopeCats = JStrings(sticker["categories"]);
        List<string> scopeItems = JStrings(sticker["items"]);
        // Scoping is on when either list has an entry. With both lists empty, every eligible line
        // gets a sticker.
        bool scoped = scopeCats.Count > 0 || scopeItems.Count > 0;
        string pickup = PickupOf(orderNo);
        // One timestamp is shared by every sticker of this order.
        string time = DateTime.Now.ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        string formatId = EscPos.Str(sticker, "formatId");
        List<JObject> sheets = new List<JObject>();
        // The mode is compared without regard to case. Any value other than item, missing
        // included, prints one sticker for the whole order.
        if ("item".Equals(EscPos.Str(sticker, "mode"), StringComparison.OrdinalIgnoreCase))
        {
            // 按商品：每杯一张（数量就是杯数，最多 20），印菜名 + 规格 + 加料 + 备注
            foreach (Row it in items)
            {
                if (!CupItemApplies(it, scopeCats, scopeItems, scoped))
                {
                    continue;
                }
                string name = it.GetString("dish_name") ?? "";
                if (name.Length == 0)
                {
                    continue;
                }
                // Fractional quantities round up to whole cups, and the count is clamped to 1..20.
                // For example 1.5 gives 2 stickers, 0 gives 1 and 35 gives 20. The per-cup price
                // divides the line amount by the qty, but by at least 1, so 0.5 shows its amount.
                int qty = (int)Math.Ceiling(it.GetDouble("qty"));
                if (qty <= 0)
                {
                    qty = 1;
                }
                if (qty > 20)
                {
                    qty = 20;
                }
                JObject sheet = CupSheet(pickup, name, it.GetString("spec_text"), it.GetString("addon_text"),
                    it.GetString("remark"), it.GetDouble("amount") / Math.Max(1, it.GetDouble("qty")), orderNo, time);
                // The same sheet object is added qty times, so every cup of a line renders
                // identical text.
                for (int i = 0; i < qty; i++)
                {
                    sheets.Add(sheet);
                }
            }
        }
        else
        {
            // 按单：一张，印商品简况 + 订单金额（条码是 orderNo）
            StringBuilder sb = new StringBuilder();
            // Names are joined with a separator until the text reaches 60 characters. The name
            // that crosses the limit is kept whole, so the result can run past 60.
            foreach (Row it in items)
            {
                if (!CupItemApplies(it, scopeCats, scopeItems, scoped))
                {
                    continue;
                }
                string name = it.GetString("dish_name") ?? "";
                if (name.Length == 0)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append("、");
                }
                sb.Append(name);
                if (sb.Length >= 60)
                {
                    break;
                }
            }
            // No sheet is made when no line applies, and the response then reports that nothing
            // needed a sticker.
            if (sb.Length > 0)
            {
                // The per-order sticker shows the order's payable amount and no spec, add-on or
                // remark.
                sheets.Add(CupSheet(pickup, sb.ToString(), "", "", "", order.GetDouble("payable"), orderNo, time));
            }
        }
        int sent = 0;
        SendBatch batch = new SendBatch();
        foreach (JObject sheet in sheets)
        {
            // Each sheet becomes its own cup job on the same label printer and is dispatched
            // through the batch budget like kitchen tickets.
            long jobId = AddJob(db, orderNo, printer.GetLong("id"), "cup", RenderCup(ctx, sheet, formatId));
            batch.Add(ctx, jobId);
            sent++;
        }
        batch.WaitForBudget();
        res["queued"] = sent;
        if (sent == 0)
        {
            res["message"] = "没有需要打杯贴的商品";
        }
        return res;
    }

    /// <summary>
    /// A spec is added to the name in parentheses, so "Tea" with spec "L" becomes "Tea(L)". The
    /// remark key is set only when the add-on and remark join to a non-empty text. The price is
    /// rounded by Biz.R2, and the barcode is the order number.
    /// </summary>
    private static JObject CupSheet(string pickup, string name, string spec, string addon, string remark, double price, string orderNo, string time)
    {
        JObject t = new JObject();
        t["pickup"] = pickup;
        string item = name ?? "";
        if (!string.IsNullOrEmpty(spec))
        {
            item = item + "(" + spec + ")";
        }
        t["item"] = item;
        string rm = Biz.Join(" ", addon, remark);
        if (rm.Length > 0)
        {
            t["remark"] = rm;
        }
        t["price"] = Biz.R2(price);
        t["barcode"] = orderNo;
        t["time"] = time;
        return t;
    }

    // 杯贴范围：标了「不打杯贴」(print_label=0) 的菜不打；配置里有范围时按
    // 菜名 / 分类名命中过滤；配置里没范围 = 对所有商品生效。
    private static bool CupItemApplies(Row item, List<string> scopeCats, List<string> scopeItems, bool scoped)
    {
        // print_label 0 excludes a line even if its name or category is in scope.
        if (item.GetLong("print_label") == 0L)
        {
            return false;
        }
        if (!scoped)
        {
            return true;
        }
        // Both matches are exact, case-sensitive string equality on trimmed config values. When
        // scoping is on and neither list matches, the line gets no sticker.
        string name = item.GetString("dish_name") ?? "";
        if (scopeItems.Count > 0 && scopeItems.Contains(name))
        {
            return true;
        }
        string cat = item.GetString("category_name") ?? "";
        return scopeCats.Count > 0 && cat.Length > 0 && scopeCats.Contains(cat);
    }

    // 取单号里数字的末三位作取餐号
    private static string PickupOf(string orderNo)
    {
        // Keeps only ASCII digits and returns the last three: "A1234567" gives "567" and "B12"
        // gives "12". With no digits the whole number is returned, and null gives an empty string.
        StringBuilder digits = new StringBuilder();
        string s = orderNo ?? "";
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch >= '0' && ch <= '9')
            {
                digits.Append(ch);
            }
        }
        if (digits.Length == 0)
        {
            return orderNo == null ? "" : orderNo;
        }
        return digits.Length > 3 ? digits.ToString().Substring(digits.Length - 3) : digits.ToString();
    }

    // ----- 标签对接协议（TSPL / CPCL）-----

    private static string Protocol(ApiContext ctx)
    {
        // The value is trimmed and upper-cased, and blank means TSPL. RenderCup uses CPCL only for
        // an exact "CPCL", so any other value renders TSPL.
        string p = Biz.Cfg(ctx, "label_protocol", "TSPL");
        string v = (p == null ? "" : p.Trim().ToUpperInvariant());
        return v.Length == 0 ? "TSPL" : v;
    }

    private static string RenderCup(ApiContext ctx, JObject sheet, string formatId)
    {
        // The design is rebuilt from config on each call, with cup_sticker overrides applied.
        var f = CupFormat(ctx, formatId);
        return "CPCL".Equals(Protocol(ctx))
            ? LabelRender.CpclCupSticker(f, sheet)
            : LabelRender.TsplCupSticker(f, sheet);
    }

    // 杯贴版式：按 formatId 取设计（兜底默认杯贴设计），再用 cup_sticker 全局配置里的
    // 纸宽 / 高 / 间距、各块显隐开关覆盖；配置里有 elems 才覆盖元素列表。
    private static LabelFormat CupFormat(ApiContext ctx, string formatId)
    {
        // When label_formats is empty or parses to no entries, the built-in designs are used.
        var formats = LabelFormat.ParseList(Biz.Cfg(ctx, "label_formats", ""));
        if (formats.Count == 0)
        {
            formats = LabelFormat.Defaults();
        }
        // Tries the requested design, then the first cup design in the list, then the first
        // built-in cup design.
        var f = LabelFormat.Find(formats, formatId) ?? LabelFormat.FirstOfType(formats, "cup")
                ?? LabelFormat.FirstOfType(LabelFormat.Defaults(), "cup");
        f = f ?? LabelFormat.FirstOfType(LabelFormat.Defaults(), "cup");
        // Without cup_sticker config, or when it does not parse, the design is returned without
        // overrides.
        string cup = Biz.Cfg(ctx, "cup_sticker", "");
        if (cup.Length == 0)
        {
            return f;
        }
        JObject s;
        try { s = JObject.Parse(cup); } catch (Exception) { return f; }
        ApplyCupNum(f, s, "paperW", true);
        ApplyCupNum(f, s, "paperH", false);
        ApplyCupNum(f, s, "gap", false);
        ApplyCupFlag(f, s, "showPickup", (v, on) => f.ShowPickup = on);
        ApplyCupFlag(f, s, "showName", (v, on) => f.ShowName = on);
        ApplyCupFlag(f, s, "showRemark", (v, on) => f.ShowRemark = on);
        ApplyCupFlag(f, s, "showPrice", (v, on) => f.ShowPrice = on);
        ApplyCupFlag(f, s, "showTime", (v, on) => f.ShowTime = on);
        ApplyCupFlag(f, s, "showBarcode", (v, on) => f.ShowBarcode = on);
        // A non-empty elems array replaces the design's element list after merging. An empty or
        // missing array keeps the design's own elements.
        JArray elems = s["elems"] as JArray;
        if (elems != null && elems.Count > 0)
        {
            f.Elems = MergeCupElems(f, elems);
        }
        return f;
    }

    private static void ApplyCupNum(LabelFormat f, JObject s, string key, bool isW)
    {
        // A missing or null key leaves the design unchanged.
        if (f == null || s[key] == null || s[key].Type == JTokenType.Null)
        {
            return;
        }
        // A value that converts to 0 or less is ignored. The key alone picks the field: paperW
        // sets the width, paperH the height, and any other key the gap.
        int n = (int)EscPos.Num(s, key);
        if (n <= 0)
        {
            return;
        }
        if (key == "paperW") { f.WidthMm = n; } else if (key == "paperH") { f.HeightMm = n; } else { f.GapMm = n; }
    }

    private static void ApplyCupFlag(LabelFormat f, JObject s, string key, Action<LabelFormat, bool> set)
    {
        // Missing or null keys leave the flag as the design has it.
        if (f == null || s[key] == null || s[key].Type == JTokenType.Null)
        {
            return;
        }
        // Only "0" and "false" in any case turn a flag off. JSON false prints as "False" and
        // counts as off, while "no", "" and 2 all count as on.
        string v = (s[key].ToString() ?? "").Trim();
        bool on = !("0".Equals(v) || "false".Equals(v, StringComparison.OrdinalIgnoreCase));
        set(f, on);
    }

    // 预览：按请求里的草稿字段渲染杯贴各元素的坐标 / 文字，不写库。
    public static JObject PreviewCup(ApiContext ctx, ApiRequest req)
    {
        // Writes nothing to the database. A missing body is treated as empty, which gives the
        // default cup design.
        JObject body = req.Body ?? new JObject();
        // The preview starts from the built-in cup design plus the request fields. Saved
        // label_formats and cup_sticker config are not read.
        var f = CupFormatFromBody(body);
        var elems = CupElemsForPreview(f, body);
        JObject s = CupSample();
        var preview = new JObject();
        var paper = new JObject();
        paper["w"] = f.WidthMm;
        paper["h"] = f.HeightMm;
        paper["gap"] = f.GapMm;
        var texts = new JArray();
        var barcodes = new JArray();
        foreach (LabelElem e in elems)
        {
            // Hidden elements, whether turned off by a flag or by the element itself, are left out
            // of both lists.
            if (e == null || !e.Visible)
            {
                continue;
            }
            if (LabelRender.CupElemIsBarcode(e))
            {
                var b = new JObject();
                b["key"] = e.Key;
                // Coordinates are in millimetres rounded to one decimal, and the barcode height is
                // rounded to whole millimetres.
                b["x"] = Math.Round(e.XMm, 1);
                b["y"] = Math.Round(e.YMm, 1);
                b["h"] = (int)Math.Round(LabelRender.CupBarHeightMm(e, f));
                b["text"] = Biz.JStr(s, "barcode", "");
                barcodes.Add(b);
                continue;
            }
            string text = LabelRender.CupElemPreviewText(e, s);
            // Text elements with no text for the sample are left out instead of being sent empty.
            if (text.Length == 0)
            {
                continue;
            }
            var t = new JObject();
            t["key"] = e.Key;
            t["x"] = Math.Round(e.XMm, 1);
            t["y"] = Math.Round(e.YMm, 1);
            t["size"] = LabelRender.CupElemPreviewScale(e, f);
            t["text"] = text;
            // Elements marked custom let the caller tell user-added text apart from the built-in
            // fields.
            if (IsCustomCupElemKey(e.Key))
            {
                t["custom"] = "1";
            }
            texts.Add(t);
        }
        preview["paper"] = paper;
        preview["texts"] = texts;
        preview["barcodes"] = barcodes;
        return preview;
    }

    // body 里的 paperW/paperH/gap/showX 覆盖默认杯贴设计，供 PreviewCup 使用
    private static LabelFormat CupFormatFromBody(JObject body)
    {
        // Uses the same number and flag rules as CupFormat, so the preview and real printing read
        // the fields the same way.
        var f = LabelFormat.FirstOfType(LabelFormat.Defaults(), "cup");
        ApplyCupNum(f, body, "paperW", true);
        ApplyCupNum(f, body, "paperH", false);
        ApplyCupNum(f, body, "gap", false);
        ApplyCupFlag(f, body, "showPickup", (v, on) => f.ShowPickup = on);
        ApplyCupFlag(f, body, "showName", (v, on) => f.ShowName = on);
        ApplyCupFlag(f, body, "showRemark", (v, on) => f.ShowRemark = on);
        ApplyCupFlag(f, body, "showPrice", (v, on) => f.ShowPrice = on);
        ApplyCupFlag(f, body, "showTime", (v, on) => f.ShowTime = on);
        ApplyCupFlag(f, body, "showBarcode", (v, on) => f.ShowBarcode = on);
        return f;
    }

    // 预览 body 里有 elems 则合并到 f，否则按开关生成默认元素
    private static List<LabelElem> CupElemsForPreview(LabelFormat f, JObject body)
    {
        // Uses the request's own elems when present. Otherwise a default layout is stacked from
        // the flags.
        JArray rawElems = body["elems"] as JArray;
        if (rawElems != null && rawElems.Count > 0)
        {
            return MergeCupElems(f, rawElems);
        }
        return DefaultCupElems(f);
    }

    // 解析元素 + 按布尔开关过滤已关字段，再补上缺的系统元素（打印和预览复用同一份）
    private static List<LabelElem> MergeCupElems(LabelFormat f, JArray rawElems)
    {
        // System elements whose flag is off are hidden, not removed, so AppendCupElem will not add
        // them back. The next free y is the largest element y plus its step, hidden ones included.
        // With pickup at y 1 and price at y 10, the slots are 7 and 13, so y is 13 and a missing
        // item element is placed at 13.
        var list = LabelFormat.ParseElemsPublic(rawElems, f);
        foreach (var e in list) { e.Visible = e.Visible && CupElemShownByFlag(f, e.Key); }
        double y = 1f;
        foreach (var e in list) { var slot = e.YMm + CupElemStepMm(e.Key); if (slot > y) y = slot; }
        AppendCupElem(f, list, "pickup", f.ShowPickup, ref y);
        AppendCupElem(f, list, "item", f.ShowName, ref y);
        AppendCupElem(f, list, "remark", f.ShowRemark, ref y);
        AppendCupElem(f, list, "price", f.ShowPrice, ref y);
        AppendCupElem(f, list, "time", f.ShowTime, ref y);
        // A barcode is added only when its flag is on and the design has a positive barcode
        // height.
        AppendCupElem(f, list, "barcode", f.ShowBarcode && f.BarcodeHeight > 0, ref y);
        return list;
    }

    // elems 为空时的兜底：按 f 的布尔开关依次纵向排列系统元素
    private static List<LabelElem> DefaultCupElems(LabelFormat f)
    {
        // With every flag on, the stack runs pickup at 1, item at 7, remark at 11, price at 14,
        // time at 17 and barcode at 20 millimetres.
        var list = new List<LabelElem>();
        double y = 1f;
        AppendCupElem(f, list, "pickup", f.ShowPickup, ref y);
        AppendCupElem(f, list, "item", f.ShowName, ref y);
        AppendCupElem(f, list, "remark", f.ShowRemark, ref y);
        AppendCupElem(f, list, "price", f.ShowPrice, ref y);
        AppendCupElem(f, list, "time", f.ShowTime, ref y);
        AppendCupElem(f, list, "barcode", f.ShowBarcode && f.BarcodeHeight > 0, ref y);
        return list;
    }

    // 开关打开才加，y 顺排；已有同 key 的元素则不重复加
    private static void AppendCupElem(LabelFormat f, List<LabelElem> list, string key, bool on, ref double y)
    {
        if (!on)
        {
            return;
        }
        // A key already in the list, visible or not, is never added twice, and y does not move in
        // that case.
        foreach (var x in list)
        {
            if (x != null && key.Equals(x.Key))
            {
                return;
            }
        }
        // Added elements sit 2 mm from the left edge. y then moves past them by the step for that
        // key.
        list.Add(new LabelElem { Key = key, XMm = 2f, YMm = y, Visible = true });
        y += CupElemStepMm(key);
    }

    // 各元素纵向间距：取餐号 6mm，菜名 4mm，其余 3mm
    private static double CupElemStepMm(string key)
    {
        if ("pickup".Equals(key)) { return 6f; }
        if ("item".Equals(key)) { return 4f; }
        return 3f;
    }

    // 系统元素按显隐开关过滤，自定义元素始终显示
    private static bool CupElemShownByFlag(LabelFormat f, string key)
    {
        // Null keys and any key not listed below stay visible. The key name is not matched here,
        // so it follows the always-shown rule.
        if (key == null)
        {
            return true;
        }
        if ("pickup".Equals(key)) { return f.ShowPickup; }
        if ("item".Equals(key)) { return f.ShowName; }
        if ("remark".Equals(key)) { return f.ShowRemark; }
        if ("price".Equals(key)) { return f.ShowPrice; }
        if ("time".Equals(key)) { return f.ShowTime; }
        // The barcode follows the same two-part rule as in the merge: the flag must be on and the
        // height positive.
        return !"barcode".Equals(key) || (f.ShowBarcode && f.BarcodeHeight > 0);
    }

    // 自定义元素 Key 与 pickup/item/name/remark/price/time/barcode 这些系统键区分
    private static bool IsCustomCupElemKey(string key)
    {
        // A null or empty key is not custom. The key name counts as a system key here.
        if (key == null || key.Length == 0)
        {
            return false;
        }
        return !("pickup".Equals(key) || "item".Equals(key) || "name".Equals(key)
            || "remark".Equals(key) || "price".Equals(key) || "time".Equals(key) || "barcode".Equals(key));
    }

    /// <summary>
    /// Sample data used for PreviewCup text. It has the same values as the TestPrintLabel sample,
    /// with the current time.
    /// </summary>
    private static JObject CupSample()
    {
        JObject s = new JObject();
        s["pickup"] = "A01";
        s["item"] = "测试奶茶 大杯";
        s["remark"] = "少冰 / 三分糖";
        s["price"] = 12.0;
        s["unit"] = "杯";
        s["barcode"] = "QD-TEST-0001";
        s["time"] = DateTime.Now.ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return s;
    }

    /// <summary>
    /// Anything that is not a JSON array yields an empty list. Entries are trimmed, null and blank
    /// entries are dropped, and numbers keep their text form.
    /// </summary>
    private static List<string> JStrings(JToken t)
    {
        List<string> list = new List<string>();
        JArray a = t as JArray;
        if (a != null)
        {
            foreach (JToken x in a)
            {
                string s = x == null || x.Type == JTokenType.Null ? "" : x.ToString().Trim();
                if (s.Length > 0)
                {
                    list.Add(s);
                }
            }
        }
        return list;
    }

    // 通过前台小票机弹钱箱
    public static JObject OpenDrawer(ApiContext ctx)
    {
        // The drawer pulse goes straight to the first enabled front printer, without a job row.
        // Errors from the channel reach the caller.
        Row printer = FirstPrinter(ctx.Db.Db(), "front");
        if (printer == null)
        {
            throw ApiException.BadRequest("未配置前台小票机，无法开钱箱");
        }
        ChannelOf(printer).Send(EscPos.Drawer());
        JObject o = new JObject();
        o["ok"] = true;
        return o;
    }

    private static int WidthOf(ISqlDatabase db, long printerId)
    {
        // A missing printer row falls back to 48 columns, the same as any width other than 58.
        Row p = db.Query("SELECT paper_width FROM printers WHERE id = ?", printerId).First();
        return p != null && p.GetInt("paper_width") == 58 ? 32 : 48;
    }

    // 显示宽度超过纸宽的行截到纸宽，避免溢出折行
    private static string FitLines(string text, int width)
    {
        // Splits on CRLF or LF and rejoins with Environment.NewLine. The empty element after the
        // final AppendLine survives, so the text still ends with a newline.
        String[] lines = text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
        for (int i = 0; i < lines.Length; i++)
        {
            if (EscPos.DisplayWidth(lines[i]) > width)
            {
                lines[i] = EscPos.PadRightDisplay(lines[i], width);
            }
        }
        return string.Join(Environment.NewLine, lines);
    }

    // 后厨单 / 吧台单 / 催菜单（桌号 / 单号 / 时间 / 逐项 / 总项数）
    public static string RenderKitchen(Row order, List<Row> items, string kind, string target)
    {
        // Kitchen tickets always use 32 columns, whatever the target printer's paper width, and
        // are not passed through FitLines.
        int width = 32;
        StringBuilder sb = new StringBuilder();
        string title = "remind".Equals(kind) ? "催 菜 单" : ("bar".Equals(target) ? "吧 台 单" : "后 厨 单");
        sb.AppendLine(EscPos.Center(title, width));
        string table = order.GetString("table_name") ?? "";
        if (table.Length > 0)
        {
            sb.AppendLine(EscPos.Center(table + "  " + order.GetLong("guest_count") + "人", width));
        }
        sb.AppendLine("单号: " + order.GetString("order_no"));
        sb.AppendLine("类型: " + Biz.OrderTypeText(order.GetString("order_type")));
        // The ticket shows the time it was rendered, not the order's creation time.
        sb.AppendLine("时间: " + DateTime.Now.ToString("MM-dd HH:mm"));
        if (!string.IsNullOrEmpty(order.GetString("remark")))
        {
            sb.AppendLine("整单备注: " + order.GetString("remark"));
        }
        sb.AppendLine(EscPos.Repeat('-', width));
        foreach (Row it in items)
        {
            string name = it.GetString("dish_name") ?? "";
            double qty = it.GetDouble("qty");
            // The quantity is formatted by QtyText, so 2 prints as x2 and 1.5 as x1.5.
            sb.AppendLine(name + "  x" + QtyText(qty));
            string spec = it.GetString("spec_text") ?? "";
            string addon = it.GetString("addon_text") ?? "";
            string note = it.GetString("remark") ?? "";
            if (spec.Length > 0 || addon.Length > 0)
            {
                // The spec and add-on are joined by Biz.Join, and the line is indented under the
                // dish name.
                sb.AppendLine("   " + Biz.Join(" / ", spec, addon));
            }
            if (note.Length > 0)
            {
                sb.AppendLine("   备注: " + note);
            }
        }
        sb.AppendLine(EscPos.Repeat('-', width));
        // The count is the number of lines on this ticket, not the sum of their quantities.
        sb.AppendLine("共 " + items.Count + " 项  " + DateTime.Now.ToString("HH:mm"));
        return sb.ToString();
    }

    // 数量：整数显示不带小数
    private static string QtyText(double qty)
    {
        // Values within 0.001 of a whole number print as integers, so 2.0004 gives "2". Others
        // keep up to two decimals, so 1.5 gives "1.5" and 1.256 gives "1.26".
        return Math.Abs(qty - Math.Round(qty)) < 0.001
            ? ((long)Math.Round(qty)).ToString(CultureInfo.InvariantCulture)
            : qty.ToString("0.##", CultureInfo.InvariantCulture);
    }

    // 前台小票：店名 / 单据类型 / 单号 / 取餐号 / 时间 / 桌号 / 类型来源 / 收银 / 会员，
    // 明细（品名 / 数量 / 单价 / 金额），合计 / 优惠 / 抹零 / 实收，收款方式，备注，页脚。
    // 各块由 receipt_show_* 开关控制显隐，列宽可由 receipt_col_* 自定义。
    public static string RenderReceipt(ApiContext ctx, string orderNo)
    {
        ISqlDatabase db = ctx.Db.Db();
        Row order = db.Query("SELECT * FROM orders WHERE order_no = ?", orderNo).First();
        if (order == null)
        {
            throw ApiException.NotFound("订单不存在");
        }
        long printerId = 0;
        // The width follows the first enabled front printer and defaults to 48 columns when there
        // is none.
        Row printer = FirstPrinter(db, "front");
        if (printer != null) { printerId = printer.GetLong("id"); }
        int width = printerId > 0 ? WidthOf(db, printerId) : 48;
        // The status decides both the receipt title and whether the final amount is labelled as
        // received or as payable.
        bool settled = "settled".Equals(order.GetString("status"));
        StringBuilder sb = new StringBuilder();
        if (Biz.CfgSwitch(ctx, "receipt_show_shopname", true))
        {
            sb.AppendLine(EscPos.Center(Biz.ShopName(ctx), width));
        }
        sb.AppendLine(EscPos.Center(settled ? "结账单" : "预结单", width));
        if (Biz.CfgSwitch(ctx, "receipt_show_no", true))
        {
            sb.AppendLine("单号: " + orderNo);
        }
        // 取餐号仅在订单 pickup_no 非空时出，放大打印
        string pickup = (order.GetString("pickup_no") ?? "").Trim();
        if (pickup.Length > 0)
        {
            sb.AppendLine("[[B]]取餐号 " + pickup + "[[/B]]");
        }
        if (Biz.CfgSwitch(ctx, "receipt_show_time", true))
        {
            // The checkout time is preferred and the creation time is used otherwise. The 'T' of
            // ISO-style stamps becomes a space.
            sb.AppendLine("时间: " + (order.GetString("checkout_time") ?? order.GetString("create_time") ?? "").Replace("T", " "));
        }
        string table = order.GetString("table_name") ?? "";
        if (Biz.CfgSwitch(ctx, "receipt_show_table", true) && table.Length > 0)
        {
            sb.AppendLine("桌号: " + table + "  " + order.GetLong("guest_count") + "人");
        }
        if (Biz.CfgSwitch(ctx, "receipt_show_type", true))
        {
            sb.AppendLine("类型: " + Biz.OrderTypeText(order.GetString("order_type"))
                + "  来源: " + Biz.SourceText(order.GetString("source")));
        }
        if (Biz.CfgSwitch(ctx, "receipt_show_operator", true))
        {
            sb.AppendLine("收银: " + order.GetString("operator"));
        }
        if (Biz.CfgSwitch(ctx, "receipt_show_member", true) && !string.IsNullOrEmpty(order.GetString("member_phone")))
        {
            sb.AppendLine("会员: " + order.GetString("member_phone"));
        }
        sb.AppendLine(EscPos.Repeat('-', width));
        // 默认列宽：数量 4，单价 7（58mm 为 6），金额 8（58mm 为 7），品名占余下
        int qtyW = 4;
        int priceW = width <= 32 ? 6 : 7;
        int amountW = width <= 32 ? 7 : 8;
        // With 48 columns the defaults are name 28, qty 4, price 7 and amount 8, since 48 - 4 - 7
        // - 8 - 1 = 28. With 32 columns the name gets 32 - 4 - 6 - 7 - 1 = 14.
        int nameW = width - qtyW - priceW - amountW - 1;
        // 自定义列宽：四列都填且总宽不超纸宽才生效
        int colName = Biz.CfgInt(ctx, "receipt_col_name", 0);
        int colQty = Biz.CfgInt(ctx, "receipt_col_qty", 0);
        int colPrice = Biz.CfgInt(ctx, "receipt_col_price", 0);
        int colAmount = Biz.CfgInt(ctx, "receipt_col_amount", 0);
        // Custom widths apply only as a set. Name 20, qty 4, price 8 and amount 10 need 43
        // columns, which fits 48 but not 32, and then all four defaults stay.
        if (colName > 0 && colQty > 0 && colPrice > 0 && colAmount > 0 && colName + colQty + colPrice + colAmount + 1 <= width)
        {
            nameW = colName;
            qtyW = colQty;
            priceW = colPrice;
            amountW = colAmount;
        }
        if (Biz.CfgSwitch(ctx, "receipt_show_items", true))
        {
            // 标题按显示宽度（汉字=2）补齐，与明细行的 PadRightDisplay 对齐
            sb.AppendLine(EscPos.PadRightDisplay("品名", nameW) + " " +
                          EscPos.PadLeft("数量", qtyW) +
                          EscPos.PadLeft("单价", priceW) +
                          EscPos.PadLeft("金额", amountW));
            Rows details = db.Query("SELECT * FROM order_items WHERE order_id = ? AND status <> 'cancelled' ORDER BY seq, id", order.GetLong("id"));
            foreach (Row it in details)
            {
                string name = it.GetString("dish_name") ?? "";
                string spec = it.GetString("spec_text") ?? "";
                string addon = it.GetString("addon_text") ?? "";
                string attrs = Biz.Join(" ", spec, addon);
                string shown = attrs.Length == 0 ? name : name + "(" + attrs + ")";
                // Spec and add-ons are folded into the name column as "name(spec add-on)". The
                // single space after the name keeps it apart from the right-aligned number
                // columns.
                sb.AppendLine(EscPos.PadRightDisplay(shown, nameW) + " " +
                              EscPos.PadLeft(QtyText(it.GetDouble("qty")), qtyW) +
                              EscPos.PadLeft(Biz.Fmt(it.GetDouble("price")), priceW) +
                              EscPos.PadLeft(Biz.Fmt(it.GetDouble("amount")), amountW));
                string note = it.GetString("remark") ?? "";
                if (note.Length > 0)
                {
                    // A line remark is printed on its own indented row under the item.
                    sb.AppendLine("  * " + note);
                }
            }
        }
        sb.AppendLine(EscPos.Repeat('-', width));
        if (Biz.CfgSwitch(ctx, "receipt_show_total", true))
        {
            // 金额直接读订单值，不重新计价
            double total = order.GetDouble("total");
            double discount = order.GetDouble("discount");
            double payable = order.GetDouble("payable");
            sb.AppendLine("合计: " + Biz.Fmt(total));
            if (Biz.CfgSwitch(ctx, "receipt_show_discount", true) && discount > Biz.Eps)
            {
                sb.AppendLine("优惠: -" + Biz.Fmt(discount));
            }
            // The rounding line is what remains after discount and payment. Total 59, discount 4
            // and payable 54.5 leave 0.5, printed with a minus sign. A negative remainder, when
            // payable is above total minus discount, is printed with a plus sign.
            double roundCut = Biz.R2(total - discount - payable);
            if (Biz.CfgSwitch(ctx, "receipt_show_round", true) && Math.Abs(roundCut) > Biz.Eps)
            {
                sb.AppendLine("抹零: " + (roundCut > 0 ? "-" : "+") + Biz.Fmt(Math.Abs(roundCut)));
            }
            sb.AppendLine((settled ? "实收: " : "应收: ") + Biz.Fmt(payable));
        }
        if (Biz.CfgSwitch(ctx, "receipt_show_paymethod", true))
        {
            // Every payment row of the order is listed in insertion order, even when the total
            // block is hidden.
            Rows pays = db.Query("SELECT method, amount FROM order_payments WHERE order_no = ? ORDER BY id", orderNo);
            foreach (Row p in pays)
            {
                sb.AppendLine("  " + p.GetString("method") + ": " + Biz.Fmt(p.GetDouble("amount")));
            }
        }
        if (Biz.CfgSwitch(ctx, "receipt_show_remark", true) && !string.IsNullOrEmpty(order.GetString("remark")))
        {
            sb.AppendLine("备注: " + order.GetString("remark"));
        }
        sb.AppendLine(EscPos.Repeat('-', width));
        // 页脚：优先 footer_text，其次 receipt_footer，都空用默认语
        if (Biz.CfgSwitch(ctx, "receipt_show_footer", true))
        {
            string footer = Biz.Cfg(ctx, "footer_text", "");
            if (footer.Length == 0)
            {
                footer = Biz.Cfg(ctx, "receipt_footer", "");
            }
            if (footer.Length == 0)
            {
                footer = "谢谢惠顾，欢迎再来";
            }
            // The footer falls back from footer_text to receipt_footer and then to a built-in
            // text, so it is never blank while shown.
            sb.AppendLine(EscPos.Center(footer, width));
        }
        if (Biz.CfgSwitch(ctx, "receipt_show_address", true))
        {
            string addr = Biz.Cfg(ctx, "shop_address", "");
            if (addr.Length > 0)
            {
                sb.AppendLine(EscPos.Center(addr, width));
            }
        }
        if (Biz.CfgSwitch(ctx, "receipt_show_phone", true))
        {
            string phone = Biz.Cfg(ctx, "shop_phone", "");
            if (phone.Length > 0)
            {
                sb.AppendLine(EscPos.Center("电话: " + phone, width));
            }
        }
        // The lines are trimmed to the paper width as the final step, so a long shop name, address
        // or footer cannot wrap.
        return FitLines(sb.ToString(), width);
    }

    // ----- 小票排版预览：临时写配置 + 渲染 + 还原，字段与 RenderReceipt 一致 -----

    private static readonly string[] PreviewTextFields = { "shopName", "shopAddress", "shopPhone", "footerText" };
    /// <summary>
    /// These arrays are read in pairs with the field arrays beside them, the request field at index
    /// i matching the config key at index i. A new field must sit at the same position in both
    /// arrays. The switch pair has sixteen entries each and the column pair four.
    /// </summary>
    private static readonly string[] PreviewTextKeys = { "shop_name", "shop_address", "shop_phone", "footer_text" };
    private static readonly string[] PreviewSwitchFields = { "showTime", "showOperator", "showMember", "showDiscount", "showPayMethod", "showShopName", "showNo", "showTable", "showType", "showItems", "showTotal", "showRound", "showRemark", "showFooter", "showAddress", "showPhone" };
    private static readonly string[] PreviewSwitchKeys = { "receipt_show_time", "receipt_show_operator", "receipt_show_member", "receipt_show_discount", "receipt_show_paymethod", "receipt_show_shopname", "receipt_show_no", "receipt_show_table", "receipt_show_type", "receipt_show_items", "receipt_show_total", "receipt_show_round", "receipt_show_remark", "receipt_show_footer", "receipt_show_address", "receipt_show_phone" };
    private static readonly string[] PreviewColFields = { "colName", "colQty", "colPrice", "colAmount" };
    private static readonly string[] PreviewColKeys = { "receipt_col_name", "receipt_col_qty", "receipt_col_price", "receipt_col_amount" };

    // 把未保存的小票排版字段临时写进配置，插一张演示订单经 RenderReceipt 渲染，
    // 最后把配置、打印机纸宽和演示订单都恢复原样。不发给打印机。
    public static JObject PreviewReceipt(ApiContext ctx, ApiRequest req)
    {
        // Every change here is live in the shared config, printers and orders tables until the
        // finally block runs, so other requests during the render see the draft values and the
        // demo order.
        ISqlDatabase db = ctx.Db.Db();
        JObject body = req.Body ?? new JObject();
        // Maps each config key to the value it had before the first change, or to null when the
        // key did not exist.
        Dictionary<string, string> backup = new Dictionary<string, string>();
        long autoPrinterId = 0;
        long printerIdUsed = 0;
        int prevPaperWidth = 80;
        string previewOrderNo = "";
        long previewOrderId = 0;
        try
        {
            for (int i = 0; i < PreviewTextFields.Length; i++)
            {
                ApplyPreviewText(ctx, db, backup, req, PreviewTextFields[i], PreviewTextKeys[i]);
            }
            for (int i = 0; i < PreviewSwitchFields.Length; i++)
            {
                ApplyPreviewSwitch(ctx, db, backup, body, PreviewSwitchFields[i], PreviewSwitchKeys[i]);
            }
            for (int i = 0; i < PreviewColFields.Length; i++)
            {
                ApplyPreviewCol(ctx, db, backup, body, PreviewColFields[i], PreviewColKeys[i]);
            }
            // Only 58 and 80 are accepted. The value is stored as receipt_width, but RenderReceipt
            // takes its width from the front printer's paper_width, so the printer row is changed
            // below as well.
            if (body["width"] != null)
            {
                string width = Biz.S(req, "width", "58");
                if (width != "58" && width != "80")
                {
                    throw ApiException.BadRequest("纸宽仅支持 58/80: " + width);
                }
                ApplyPreviewText(ctx, db, backup, req, "width", "receipt_width");
            }
            // 纸宽预览需要一台前台小票机；没有则临时建一台，预览完删除；有则临时改纸宽，预览完还原。
            Row printer = FirstPrinter(db, "front");
            // Without a front printer, a disabled-free temporary one named __preview__ is inserted
            // so FirstPrinter finds it. With no width in the request nothing is touched, and the
            // render uses the printer's own width or 48.
            if (printer == null && body["width"] != null)
            {
                db.Exec("INSERT INTO printers(name, kind, channel, target, paper_width, copies, enabled, create_time) VALUES(?,?,?,?,?,?,1,?)",
                    "__preview__", "front", "winspool", "", Biz.S(req, "width") == "58" ? 58 : 80, 1, Biz.Now());
                autoPrinterId = db.LastInsertId();
            }
            else if (printer != null && body["width"] != null)
            {
                printerIdUsed = printer.GetLong("id");
                prevPaperWidth = printer.GetInt("paper_width");
                db.Exec("UPDATE printers SET paper_width = ? WHERE id = ?", Biz.S(req, "width") == "58" ? 58 : 80, printerIdUsed);
            }
            // 临时演示订单，让取餐号 / 抹零 / 会员 / 优惠行都出现；订单号以 PREVIEW 开头，finally 里删除。
            previewOrderNo = "PREVIEW" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            string nowSql = Biz.Now();
            string nowLocal = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            // The demo order is settled and paid, so the receipt uses the settled title. Its total
            // of 59 equals the three lines (30 + 24 + 5), and its payable of 55 equals the two
            // payments (30 + 25).
            db.Exec("INSERT INTO orders(order_no, order_type, source, table_id, table_name, guest_count, status, pay_status, total, discount, payable, paid, cost, member_phone, coupon_id, coupon_cut, pickup_no, pickup_day, operator, shift_no, remark, print_state, call_count, create_time, update_time, checkout_time) VALUES(?,'dinein','pos',NULL,'大堂 A1',2,'settled','paid',59,4,55,55,0,'138****0000',NULL,0,'A001',?,'admin',NULL,'少放辣，谢谢','printed',0,?,?,?)",
                previewOrderNo, DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), nowSql, nowSql, nowLocal);
            previewOrderId = db.LastInsertId();
            InsertPreviewItem(db, previewOrderId, 1, "招牌套餐", "大杯", "加珍珠", "", 30, 1, 30);
            InsertPreviewItem(db, previewOrderId, 2, PreviewDishName, "", "", "少辣", 12, 2, 24);
            InsertPreviewItem(db, previewOrderId, 3, "可乐", "", "", "", 5, 1, 5);
            db.Exec("INSERT INTO order_payments(order_no, method, amount, ref_no, operator, create_time) VALUES(?,'现金',30,NULL,'admin',?)",
                previewOrderNo, nowSql);
            db.Exec("INSERT INTO order_payments(order_no, method, amount, ref_no, operator, create_time) VALUES(?,'会员余额',25,NULL,'admin',?)",
                previewOrderNo, nowSql);
            string content = RenderReceipt(ctx, previewOrderNo);
            JObject res = new JObject();
            res["content"] = content;
            // Echoes the requested width, or "80" when none was given. The rendered width came
            // from the printer row.
            res["width"] = Biz.S(req, "width", "80");
            return res;
        }
        finally
        {
            // 成功 / 抛错都走同一路径还原：先删演示订单，再还原配置和打印机纸宽。
            if (previewOrderId > 0)
            {
                // Lines are removed only when the order insert returned an id. Payments and the
                // order are removed by number, which is set before any insert runs.
                db.Exec("DELETE FROM order_items WHERE order_id = ?", previewOrderId);
            }
            if (previewOrderNo.Length > 0)
            {
                db.Exec("DELETE FROM order_payments WHERE order_no = ?", previewOrderNo);
                db.Exec("DELETE FROM orders WHERE order_no = ?", previewOrderNo);
            }
            // A key that did not exist before is deleted again. Every other key gets its original
            // value written back.
            foreach (KeyValuePair<string, string> kv in backup)
            {
                if (kv.Value == null)
                {
                    db.Exec("DELETE FROM config WHERE key = ?", kv.Key);
                }
                else
                {
                    db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES(?,?)", kv.Key, kv.Value);
                }
            }
            // A temporary printer is deleted. Otherwise an existing front printer gets back the
            // width saved before the change.
            if (autoPrinterId > 0)
            {
                db.Exec("DELETE FROM printers WHERE id = ?", autoPrinterId);
            }
            else if (printerIdUsed > 0)
            {
                db.Exec("UPDATE printers SET paper_width = ? WHERE id = ?", prevPaperWidth, printerIdUsed);
            }
        }
    }

    private static void InsertPreviewItem(ISqlDatabase db, long orderId, int seq, string name, string spec, string addon, string remark, double price, double qty, double amount)
    {
        // 演示数据不绑菜库（dish_id / category_id 为空），cost=0，status='served'
        db.Exec("INSERT INTO order_items(order_id, dish_id, dish_name, category_id, spec_text, addon_text, remark, price, qty, amount, cost, status, printed, seq, create_time) VALUES(?,NULL,?,NULL,?,?,?,?,?,?,0,'served',0,?,?)",
            orderId, name, spec, addon, remark, price, qty, amount, seq, Biz.Now());
    }

    // 文本字段：传了才备份并写入；shop_name / footer_text 为空串时跳过不改
    private static void ApplyPreviewText(ApiContext ctx, ISqlDatabase db, Dictionary<string, string> backup, ApiRequest req, string field, string key)
    {
        // A field is applied only when the request contains it. An empty shop_name or footer_text
        // is skipped, so the renderer keeps its fallback. An empty address or phone is written and
        // hides that line.
        if (req.Body[field] == null)
        {
            return;
        }
        string value = Biz.S(req, field);
        if (value.Length == 0)
        {
            if ("shop_name".Equals(key) || "footer_text".Equals(key))
            {
                return;
            }
        }
        BackupCfg(db, backup, key);
        Biz.SetCfg(ctx, key, value);
    }

    // show* 开关：传了才改；"0" / "false" 视为关，其余为开
    private static void ApplyPreviewSwitch(ApiContext ctx, ISqlDatabase db, Dictionary<string, string> backup, JObject body, string field, string key)
    {
        if (body[field] == null)
        {
            return;
        }
        BackupCfg(db, backup, key);
        string v = body[field].ToString();
        // Uses the same off values as ApplyCupFlag, and stores the result as "1" or "0".
        bool on = !("0".Equals(v) || "false".Equals(v, StringComparison.OrdinalIgnoreCase));
        Biz.SetCfg(ctx, key, on ? "1" : "0");
    }

    // col* 列宽：传了才备份并写入
    private static void ApplyPreviewCol(ApiContext ctx, ISqlDatabase db, Dictionary<string, string> backup, JObject body, string field, string key)
    {
        if (body[field] == null)
        {
            return;
        }
        BackupCfg(db, backup, key);
        // The width is written as received. RenderReceipt uses the four widths only when all are
        // positive and fit the paper.
        Biz.SetCfg(ctx, key, body[field].ToString());
    }

    // 只记首次遇见时的原值，还原时以它为准
    private static void BackupCfg(ISqlDatabase db, Dictionary<string, string> backup, string key)
    {
        if (backup.ContainsKey(key))
        {
            return;
        }
        object scalar = db.Scalar("SELECT value FROM config WHERE key = ?", key);
        // A missing row is recorded as null, so the restore deletes the key instead of leaving an
        // empty value behind.
        backup[key] = scalar == null ? null : scalar.ToString();
    }

    // 交班单：销售汇总、收款方式、备用金与现金应收、长短款、退款 / 充值 / 作废、签字栏
    public static String RenderShift(ApiContext ctx, String shiftNo)
    {
        ISqlDatabase db = ctx.Db.Db();
        // A missing shift row is tolerated. Operator and open time print empty, and opening cash
        // counts as 0.
        Row s = db.Query("SELECT * FROM shifts WHERE shift_no = ?", shiftNo).First();
        JObject sum = ShiftService.Summary(ctx, shiftNo);
        int width = 48;
        Row printer = FirstPrinter(db, "front");
        // The width follows the first enabled front printer, and 48 columns are used without one.
        if (printer != null) width = WidthOf(db, printer.GetLong("id"));
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(EscPos.Center(Biz.ShopName(ctx), width));
        sb.AppendLine(EscPos.Center("交班单", width));
        sb.AppendLine("班次: " + shiftNo);
        sb.AppendLine("收银员: " + (s == null ? "" : s.GetString("operator")));
        sb.AppendLine("开班: " + (s == null ? "" : (s.GetString("open_time") ?? "").Replace("T", " ")));
        // The handover time printed is the render time, not a stored closing time.
        sb.AppendLine("交班: " + Biz.Now().Replace("T", " "));
        sb.AppendLine(EscPos.Repeat('-', width));
        sb.AppendLine("销售单数: " + Biz.JNum(sum, "orderCount", 0d).ToString() + " 笔");
        sb.AppendLine("销售额: " + Biz.Fmt(Biz.JNum(sum, "salePayable", 0d)) + " 元");
        sb.AppendLine("客单价: " + Biz.Fmt(Biz.JNum(sum, "avgTicket", 0d)) + " 元");
        sb.AppendLine("优惠合计: " + Biz.Fmt(Biz.JNum(sum, "discount", 0d)) + " 元");
        sb.AppendLine("-- 收款方式 --");
        JArray payRows = sum["payRows"] as JArray;
        if (payRows == null || payRows.Count == 0)
        {
            sb.AppendLine("暂无收款");
        }
        else
        {
            foreach (JToken pr in payRows)
            {
                sb.AppendLine(Biz.JStr(pr, "method", "") + ": " + Biz.Fmt(Biz.JNum(pr, "amount", 0d)) + " 元");
            }
        }
        sb.AppendLine("优惠券抵扣: " + Biz.Fmt(Biz.JNum(sum, "couponCut", 0d)) + " 元");
        sb.AppendLine(EscPos.Repeat('-', width));
        sb.AppendLine("期初备用金: " + Biz.Fmt(s == null ? 0d : s.GetDouble("open_cash")) + " 元");
        // Expected cash is the opening float plus cash sales, so 200 and 350.5 give 550.5.
        sb.AppendLine("现金应收: " + Biz.Fmt((s == null ? 0d : s.GetDouble("open_cash")) + Biz.JNum(sum, "cashSales", 0d)) + " 元");
        // The over/short line appears only when the difference is larger than Biz.Eps, and a
        // positive amount gets an explicit plus sign.
        if (s != null && Math.Abs(s.GetDouble("diff_cash")) > Biz.Eps)
        {
            sb.AppendLine("长短款: " + (s.GetDouble("diff_cash") > 0 ? "+" : "") + Biz.Fmt(s.GetDouble("diff_cash")) + " 元");
        }
        sb.AppendLine("退款: " + Biz.JNum(sum, "refundCount", 0d).ToString() + " 笔 " + Biz.Fmt(Biz.JNum(sum, "refundAmount", 0d)) + " 元");
        sb.AppendLine("充值: " + Biz.JNum(sum, "rechargeCount", 0d).ToString() + " 笔 " + Biz.Fmt(Biz.JNum(sum, "rechargeAmount", 0d)) + " 元");
        sb.AppendLine("作废: " + Biz.JNum(sum, "voidCount", 0d).ToString() + " 单");
        sb.AppendLine(EscPos.Repeat('-', width));
        sb.AppendLine("交班人签字: ______________");
        sb.AppendLine("接班人签字: ______________");
        return FitLines(sb.ToString(), width);
    }

    // 一批票各自放进线程池派发；WaitForBudget 自批次创建起最多共等 AutoSendBudgetMs 毫秒
    private sealed class SendBatch
    {
        /// <summary>
        /// Holds one event per queued dispatch, in the order the jobs were added.
        /// </summary>
        private readonly List<ManualResetEvent> _done = new List<ManualResetEvent>();
        /// <summary>
        /// The budget clock starts when the batch is constructed, not when waiting begins.
        /// </summary>
        private readonly int _start = Environment.TickCount;

        /// <summary>
        /// Each job is dispatched on a thread-pool worker. Exceptions are swallowed because
        /// Dispatch records failures in the job row, and the event is signalled whether the send
        /// succeeded or not.
        /// </summary>
        internal void Add(ApiContext ctx, long jobId)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            _done.Add(done);
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    Dispatch(ctx, jobId);
                }
                catch (Exception)
                {
                }
                // The handle may already be closed when a slow send finishes after the wait gave
                // up. Set ignores that case.
                Set(done);
            });
        }

        internal void WaitForBudget()
        {
            // Waits for the events in order, each with only the time left. With 200 ms of budget
            // and 150 ms already spent, the next wait lasts at most 50 ms. The first timeout stops
            // all further waiting.
            foreach (ManualResetEvent done in _done)
            {
                int left = AutoSendBudgetMs - (Environment.TickCount - _start);
                if (left <= 0)
                {
                    break;
                }
                if (!Wait(done, left))
                {
                    break;
                }
            }
            // Handles are closed even when workers are still running. Their late Set calls are
            // absorbed, and the batch is left empty.
            CloseHandles();
        }

        private static bool Wait(ManualResetEvent e, int ms)
        {
            try
            {
                // A handle closed by an earlier call counts as a timeout instead of an error.
                return e.WaitOne(ms);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        private static void Set(ManualResetEvent e)
        {
            try
            {
                e.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void CloseHandles()
        {
            foreach (ManualResetEvent done in _done)
            {
                try
                {
                    // Close errors are ignored so that every handle gets its turn and the list is
                    // always cleared.
                    done.Close();
                }
                catch (Exception)
                {
                }
            }
            _done.Clear();
        }
    }
}
