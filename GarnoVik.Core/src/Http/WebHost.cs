/*
 * Serves the two built-in HTML pages under /web from resources embedded in the assembly. Each
 * resource is read once and its bytes are kept in a static field. TryServe answers GET requests
 * for known page paths and redirects the bare /web path. It raises ApiException for other methods
 * or unknown page paths, and returns false for every other path so the caller routes it as an API
 * call.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace GarnoVik.Core.Http
{
    /// <summary>
    /// 内置 HTML5 页面：GET /web/ 管理后台、/web/order.html 前台点餐。页面源码作为嵌入资源编进本程序集，
    /// 不依赖安装目录。
    /// </summary>
    public static class WebHost
    {
        private const string IndexResource = "GarnoVik.Core.Web.index.html";
        private const string OrderResource = "GarnoVik.Core.Web.order.html";

        private static byte[] _indexCache;
        private static byte[] _orderCache;

        public static bool IsWebPath(string uri)
        {
            // Matches only the exact path /web or paths under /web/, so "/webapp" is not a page
            // path.
            return "/web".Equals(uri) || uri.StartsWith("/web/", StringComparison.Ordinal);
        }

        public static byte[] IndexHtml()
        {
            return Load(IndexResource, ref _indexCache);
        }

        public static byte[] OrderHtml()
        {
            return Load(OrderResource, ref _orderCache);
        }

        private static byte[] Load(string resource, ref byte[] cache)
        {
            byte[] b = cache;
            // Once the cache is filled, the resource stream is not opened again.
            if (b != null) return b;
            using (Stream s = typeof(WebHost).Assembly.GetManifestResourceStream(resource))
            {
                // Nothing is cached when the resource is missing, so every call throws again.
                if (s == null) throw new InvalidOperationException("嵌入资源缺失: " + resource);
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    b = ms.ToArray();
                }
            }
            cache = b;
            return b;
        }

        /// <summary>处理 HTML5 页面静态资源。返回 false = 不是页面路径，交还 API 路由表。</summary>
        public static bool TryServe(HttpListenerRequest req, HttpListenerResponse resp)
        {
            string uri = req.Url.AbsolutePath;
            if (!IsWebPath(uri)) return false;
            // The method check ignores case. It runs before the redirect, so a POST to /web also
            // gets 405.
            if (!"GET".Equals((req.HttpMethod ?? "").ToUpperInvariant()))
                throw new ApiException(405, "METHOD_NOT_ALLOWED", "不支持的请求方法");

            if ("/web".Equals(uri))
            {
                resp.StatusCode = 302;
                resp.RedirectLocation = "/web/";
                // Closing the output stream sends the redirect with an empty body.
                resp.OutputStream.Close();
                return true;
            }
            if ("/web/".Equals(uri) || "/web/index.html".Equals(uri))
            {
                WriteHtml(resp, IndexHtml());
                return true;
            }
            if ("/web/order.html".Equals(uri))
            {
                WriteHtml(resp, OrderHtml());
                return true;
            }
            // Any other path under /web/, such as /web/app.js, raises not-found instead of falling
            // back to the API routes.
            throw ApiException.NotFound("页面不存在: " + uri);
        }

        private static void WriteHtml(HttpListenerResponse resp, byte[] bytes)
        {
            resp.StatusCode = 200;
            resp.ContentType = "text/html; charset=utf-8";
            // The content length is set before the first write, because headers go out with the
            // first bytes.
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.OutputStream.Close();
        }
    }
}
