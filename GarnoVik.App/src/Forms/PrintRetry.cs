/*
 * Retries failed print jobs with one POST per row, capped at MaxJobs, then counts the replies with
 * Classify; SummaryText turns the three counts into one sentence. A non-Ok reply or a request
 * exception still counts as a try, recorded as an empty reply that is neither ok nor expired.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.App;

namespace GarnoVik.App.Forms {

    // 一键重试失败打印任务：逐条调 POST /api/print/retry（最多 MaxJobs 条），结果只汇总成一句，不挨个弹窗。
    internal static class PrintRetry {
        private const int MaxJobs = 30;

        internal static int[] RetryAll(ApiClient api, JArray rows) {
            List<JToken> replies = new List<JToken>();
            int n = 0;
            foreach (JToken r in rows) {
                // The cap is checked before each request, so at most 30 rows are sent and later
                // rows are not retried in this call.
                if (n >= MaxJobs) {
                    break;
                }
                n++;
                JObject body = new JObject();
                // A row without an id sends 0.
                body["id"] = PageKit.Lng(r["id"]);
                try {
                    ApiResult res = api.Post("/api/print/retry", body);
                    replies.Add(res.Ok ? res.Data : new JObject());
                } catch (ApiClientException) {
                    replies.Add(new JObject());
                }
            }
            return Classify(replies);
        }

        // 返回 [tried, ok, expired]。expired 单独数出来：几天前的旧票后端已不再发，不要告诉店员「失败」
        internal static int[] Classify(IEnumerable<JToken> replies) {
            int tried = 0;
            int ok = 0;
            int expired = 0;
            foreach (JToken reply in replies) {
                tried++;
                JObject j = reply as JObject;
                if (j == null) {
                    continue;
                }
                // expired is checked first, so a reply flagging both expired and ok counts once,
                // as expired.
                if (PageKit.Flag(j, "expired")) {
                    expired++;
                } else if (PageKit.Flag(j, "ok")) {
                    ok++;
                }
            }
            return new int[] { tried, ok, expired };
        }

        internal static string SummaryText(int tried, int ok, int expired) {
            StringBuilder sb = new StringBuilder();
            sb.Append("已重试 ").Append(tried).Append(" 张，成功 ").Append(ok).Append(" 张");
            if (expired > 0) {
                sb.Append("，跳过 ").Append(expired).Append(" 张几天前的旧票（已标过期，不再补打）");
            }
            // rest is whatever is neither ok nor expired: tried 5, ok 3, expired 1 gives rest 1,
            // and the sentence gets all three clauses.
            int rest = tried - ok - expired;
            if (rest > 0) {
                sb.Append("，其余 ").Append(rest).Append(" 张检查缺纸/离线后再试");
            }
            return sb.ToString();
        }
    }
}
