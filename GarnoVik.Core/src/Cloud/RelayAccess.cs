/*
 * Decides whether a relayed request, given as an HTTP method and a local path, may reach the local
 * service. The method is trimmed and upper-cased and the query string is cut off. The path is then
 * compared case-sensitively against a fixed list of exact paths and prefixes. The first rule that
 * returns decides the result, and anything unmatched is refused, so rule order matters wherever an
 * earlier branch returns, as in the member block.
 */
using System;

namespace GarnoVik.Core.Cloud
{
    /// <summary>
    /// 客服经中转通道远程管控时允许访问的本机路径（后端下发命令必须过此关）。
    /// </summary>
    public static class RelayAccess
    {
        public static bool Allowed(string method, string path)
        {
            // A null method or path is always refused.
            if (method == null || path == null) return false;
            string m = method.Trim().ToUpperInvariant();
            string p = path;
            // Only the part before the first '?' is checked, so "/api/health?x=1" is treated as
            // "/api/health"; the path itself is not trimmed.
            int q = p.IndexOf('?');
            if (q >= 0) p = p.Substring(0, q);

            if (("GET".Equals(m) && ("/web".Equals(p) || p.StartsWith("/web/"))))
                return true;
            // && binds tighter than ||, so this line holds two separate method/path pairs.
            if ("GET".Equals(m) && "/api/customer/menu".Equals(p) || "POST".Equals(m) && "/api/customer/order".Equals(p))
                return true;
            // DELETE is granted only under these prefixes, each of which ends in '/', so a DELETE
            // on the bare "/api/goods" is refused while one on "/api/goods/5" passes.
            if ("DELETE".Equals(m) && (p.StartsWith("/api/sale/hang/")
                || p.StartsWith("/api/goods/")
                || p.StartsWith("/api/role/")
                || p.StartsWith("/api/paymethod/")
                || p.StartsWith("/api/supplier/")
                || p.StartsWith("/api/member/categories/")
                || p.StartsWith("/api/member/rules/")))
                return true;
            if ("GET".Equals(m) && "/api/health".Equals(p)) return true;
            if ("GET".Equals(m) && "/api/license/refresh".Equals(p)) return true;
            if ("GET".Equals(m) && "/api/merchant-info".Equals(p)) return true;
            if ("POST".Equals(m) && "/api/system/store-profile".Equals(p)) return true;
            if ("POST".Equals(m) && "/api/auth/login".Equals(p)) return true;
            if ("GET".Equals(m) && "/api/auth/permissions".Equals(p)) return true;
            if ("POST".Equals(m) && "/api/auth/change-password".Equals(p)) return true;
            if ("GET".Equals(m) && "/api/config/runtime".Equals(p)) return true;
            // 门店商品与库存
            if (p.StartsWith("/api/goods"))
            {
                // This is a prefix match with no trailing slash, so any GET or POST path whose
                // text starts with "/api/goods" passes, sub-paths included.
                if ("GET".Equals(m) || "POST".Equals(m)) return true;
            }
            if (p.StartsWith("/api/stock") && "GET".Equals(m)) return true;
            if ("POST".Equals(m))
            {
                if ("/api/stock/in/batch".Equals(p) || "/api/stock/check".Equals(p)) return true;
            }
            // 采购退回（查询 + 批量登记）
            if (("GET".Equals(m) && p.StartsWith("/api/purchase/refunds"))
                || ("POST".Equals(m) && "/api/purchase/refund/batch".Equals(p)))
                return true;
            // 批次效期
            if (p.StartsWith("/api/expiry"))
            {
                if ("GET".Equals(m) || "POST".Equals(m)) return true;
            }
            // 收银 / 挂单（读流水 + 结账/挂单/取单 + 订单退货）
            if ("GET".Equals(m))
            {
                if ("/api/sale/flow".Equals(p) || "/api/sale/detail".Equals(p)) return true;
            }
            if ("POST".Equals(m))
            {
                if ("/api/sale/checkout".Equals(p) || "/api/sale/hang".Equals(p)) return true;
            }
            if ("GET".Equals(m) && "/api/sale/hangs".Equals(p)) return true;
            if ("POST".Equals(m))
            {
                if ("/api/sale/refund".Equals(p) || "/api/sale/refund/orderless".Equals(p)) return true;
            }
            if ("POST".Equals(m) && "/api/pos/shift/close".Equals(p)) return true;
            // 拉卡拉收款与查询
            if ("POST".Equals(m))
            {
                if ("/api/pay/lakala/authcode".Equals(p) || "/api/pay/lakala/query".Equals(p))
                    return true;
            }
            if (p.StartsWith("/api/member"))
            {
                // For GET or POST this block decides outright: the two excluded member paths
                // return false here and never reach the later rules.
                if ("GET".Equals(m) || "POST".Equals(m))
                {
                    // 会员退款/兑换不放行
                    return !"/api/member/refund".Equals(p) && !"/api/member/exchange".Equals(p);
                }
            }
            // 标签打印：按商品条码打印标签
            if ("POST".Equals(m) && "/api/device/print-label-by-barcode".Equals(p))
                return true;
            if (p.StartsWith("/api/report") && "GET".Equals(m)) return true;
            if (p.StartsWith("/api/supplier"))
            {
                if ("GET".Equals(m) || "POST".Equals(m)) return true;
            }
            if ("GET".Equals(m) || "POST".Equals(m))
            {
                // Roles and users match by prefix, while payment methods and receipt settings
                // match only the exact path; that is why "/api/paymethod/list" is granted
                // separately below, for GET only.
                if (p.StartsWith("/api/role") || p.StartsWith("/api/user")
                    || "/api/paymethod".Equals(p)
                    || "/api/settings/receipt".Equals(p) || "/api/settings/e-receipt".Equals(p))
                    return true;
            }
            if ("GET".Equals(m) && "/api/paymethod/list".Equals(p)) return true;
            // Default deny: anything not matched above, including every PUT and PATCH, is refused.
            return false;
        }
    }
}
