/*
 * Maps a method and a path to an ApiHandler. Add splits each pattern once and files it as static
 * or parameterised. Match splits and unescapes the request path, tries static entries and then
 * parameterised ones, and copies captured values into pathParams only for the route that wins. A
 * route whose segments fit but whose method differs makes the lookup answer 405 instead of null.
 */
using System;
using System.Collections.Generic;

namespace GarnoVik.Core.Http
{
    // 小路由：模式按 / 分段，{id}、{file} 这种 {name} 段为命名参数。
    // 静态路由与参数路由分表存储，Match 先匹配静态路由、再匹配参数路由；
    // 路径存在但方法不匹配时抛 405，未匹配返回 null。
    public class Router
    {
        private sealed class Entry
        {
            public string Method { get; }
            public string[] Segments { get; }
            public ApiHandler Handler { get; }

            public Entry(string method, string pattern, ApiHandler handler)
            {
                Method = method;
                // Patterns are stored pre-split and never unescaped, so a literal segment must
                // equal the decoded request segment.
                Segments = Split(pattern);
                Handler = handler;
            }
        }

        private readonly List<Entry> _staticRoutes = new List<Entry>();
        private readonly List<Entry> _paramRoutes = new List<Entry>();

        public void Add(string method, string pattern, ApiHandler handler)
        {
            Entry e = new Entry(method, pattern, handler);

            // 区分静态/参数路由，分表存储
            bool hasParam = false;
            foreach (string seg in e.Segments)
            {
                // A single brace segment anywhere is enough to file the whole route with the
                // parameter routes.
                if (IsParam(seg)) { hasParam = true; break; }
            }
            (hasParam ? _paramRoutes : _staticRoutes).Add(e);
        }

        // 阶段 1：仅匹配静态路由 → 查到返回 Handler（并写入 pathParams）；
        // 阶段 2：仅匹配参数路由 → 查到返回。
        public ApiHandler Match(string method, string path, IDictionary<string, string> pathParams)
        {
            string[] parts = Split(path);
            for (int i = 0; i < parts.Length; i++)
                parts[i] = Uri.UnescapeDataString(parts[i]);

            // 阶段 1：静态路由
            var result = MatchList(_staticRoutes, method, parts, pathParams);
            // Static routes go first: with GET /tables/batch and GET /tables/{id} both added,
            // /tables/batch reaches the static one whatever the order of Add calls.
            if (result != null)
                return result;

            // 阶段 2：参数路由
            result = MatchList(_paramRoutes, method, parts, pathParams);
            if (result != null)
                return result;

            // 两套都没命中：检查是否有"路径存在但方法不对"的情况 → 405
            if (PathExists(parts))
                throw new ApiException(405, "METHOD_NOT_ALLOWED", "不支持的请求方法");

            return null;
        }

        private static ApiHandler MatchList(
            List<Entry> routes, string method, string[] parts,
            IDictionary<string, string> pathParams)
        {
            bool sawOtherMethod = false;

            foreach (Entry e in routes)
            {
                // Segment counts must match exactly; there is no catch-all or optional segment.
                if (e.Segments.Length != parts.Length) continue;

                // Captures go to a scratch dictionary, so a candidate that later fails on shape or
                // method leaves pathParams untouched.
                Dictionary<string, string> local = new Dictionary<string, string>();
                bool shapeOk = true;

                for (int i = 0; i < parts.Length; i++)
                {
                    string cell = e.Segments[i];
                    if (IsParam(cell))
                    {
                        local[ParamName(cell)] = parts[i];
                    }
                    else if (!cell.Equals(parts[i]))
                    {
                        shapeOk = false;
                        break;
                    }
                }

                if (!shapeOk) continue;

                // The method comparison is ordinal and case-sensitive, so get never matches a
                // route added as GET.
                if (!e.Method.Equals(method))
                {
                    sawOtherMethod = true;
                    continue;
                }

                foreach (var kv in local)
                    pathParams[kv.Key] = kv.Value;

                return e.Handler;
            }

            // The 405 is raised only after the whole list is scanned, so a later entry with the
            // right method still wins. In the static phase it also stops parameter routes from
            // being tried.
            if (sawOtherMethod)
                throw new ApiException(405, "METHOD_NOT_ALLOWED", "不支持的请求方法");

            return null;
        }

        private bool PathExists(string[] parts)
        {
            foreach (Entry e in _staticRoutes)
            {
                if (SegmentsEqualStatic(e.Segments, parts))
                    return true;
            }
            foreach (Entry e in _paramRoutes)
            {
                if (e.Segments.Length != parts.Length) continue;
                if (ShapeMatches(e.Segments, parts))
                    return true;
            }
            return false;
        }

        // 静态路由与请求的段逐一比较，不生成字典
        private static bool SegmentsEqualStatic(string[] a, string[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (!a[i].Equals(b[i])) return false;
            }
            return true;
        }

        // 形状匹配：把参数段当通配，不 new Dictionary
        private static bool ShapeMatches(string[] pattern, string[] parts)
        {
            // Assumes the caller has already checked that the lengths match.
            for (int i = 0; i < pattern.Length; i++)
            {
                string cell = pattern[i];
                if (!IsParam(cell) && !cell.Equals(parts[i]))
                    return false;
            }
            return true;
        }

        private static bool IsParam(string seg)
        {
            // A bare {} counts as a parameter and is captured under an empty name.
            return seg != null && seg.Length >= 2 && seg[0] == '{' && seg[seg.Length - 1] == '}';
        }

        private static string ParamName(string seg)
        {
            return seg.Substring(1, seg.Length - 2);
        }

        private static string[] Split(string path)
        {
            string trimmed = path == null ? "" : path;
            while (trimmed.StartsWith("/")) trimmed = trimmed.Substring(1);
            while (trimmed.EndsWith("/")) trimmed = trimmed.Substring(0, trimmed.Length - 1);
            // Leading and trailing slashes are stripped, so /, an empty path and null all give
            // zero segments; inner empty segments, as in a//b, are kept.
            if (trimmed.Length == 0) return new string[0];
            return trimmed.Split(new char[] { '/' });
        }
    }
}
