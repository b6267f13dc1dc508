/*
 * Serves the back-office endpoints for roles, accounts, the operation log and config rows. Each
 * public handler takes an ApiRequest and an ApiContext and calls ApiServer.RequirePerm before any
 * database access; ConfigRuntime calls RequireLogin instead. Handlers validate input by throwing
 * ApiException, write through ctx.Db.Db(), record an ApiServer.Audit entry for each change and
 * return ApiResponse.Ok. The account handlers share IsRoleAdmin and CountRoleAdmins to keep at
 * least one enabled account whose role holds BACK_ROLE. Disabling, re-roling or deleting an
 * account also revokes its sessions through ctx.Tokens.RevokeUser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Common;
using GarnoVik.Core.Db;

namespace GarnoVik.Core.Http
{
    /// <summary>后台管理：角色、账号、操作日志与系统配置。</summary>
    internal static class AdminHandlers
    {
        /// <summary>角色列表：每个角色及其权限集合。admin 或 BACK_ROLE 权限。</summary>
        public static ApiResponse RoleList(ApiRequest req, ApiContext ctx)
        {
            // RequirePerm comes before any query in every handler here; its returned session is
            // discarded where the caller's own name is not needed.
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            var list = new JArray();
            // Built-in roles come first (built_in DESC), then roles sort by name. Each role costs
            // one more query for its permission list, which is itself sorted, so the response
            // order is stable between calls.
            foreach (Row role in ctx.Db.Db().Query("SELECT name, built_in FROM roles ORDER BY built_in DESC, name"))
            {
                var o = new JObject();
                o["name"] = role.GetString("name");
                o["builtIn"] = role.GetBoolean("built_in");
                var perms = new JArray();
                foreach (Row perm in ctx.Db.Db().Query(
                    "SELECT perm FROM role_permissions WHERE role = ? ORDER BY perm", role.GetString("name")))
                {
                    perms.Add(perm.GetString("perm"));
                }
                o["perms"] = perms;
                list.Add(o);
            }
            return ApiResponse.Ok(list);
        }

        /// <summary>新建角色。body：name, perms（权限字典项名数组）。参数校验失败抛 400；admin 或 BACK_ROLE 权限。</summary>
        public static ApiResponse RoleSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            JObject body = req.Body;
            // BodyString is called twice. A missing name becomes "" and surrounding whitespace is
            // trimmed, so "  " is rejected below as empty.
            string name = req.BodyString("name") == null ? "" : req.BodyString("name").Trim();
            if (name.Length == 0)
            {
                throw ApiException.BadRequest("角色名不能为空");
            }
            // Perms come back in the order sent, duplicates included. A missing or non-array field
            // yields an empty list rather than an error.
            List<string> perms = JsonStringArray(body, "perms");
            ApiServer.ValidatePerms(perms);
            var db = ctx.Db.Db();
            // The name clash is checked before the transaction, against the trimmed name.
            if (!db.Query("SELECT name FROM roles WHERE name = ?", name).IsEmpty())
            {
                throw ApiException.Conflict("角色已存在: " + name);
            }
            // The role row and its permission rows are written inside one InTransaction call. New
            // roles always get built_in = 0, so nothing created through this handler counts as
            // built-in.
            db.InTransaction(delegate
            {
                db.Exec("INSERT INTO roles(name, built_in) VALUES(?,0)", name);
                foreach (string perm in perms)
                {
                    db.Exec("INSERT INTO role_permissions(role, perm) VALUES(?,?)", name, perm);
                }
            });
            // The audit detail carries only the count, e.g. perms ["A","B"] gives "权限 2 项".
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "role.save", name, "权限 " + perms.Count + " 项");
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>更新角色权限集合。body：name, perms。参数校验失败抛 400；admin 或 BACK_ROLE 权限。</summary>
        public static ApiResponse RoleUpdate(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            JObject body = req.Body;
            // The name is trimmed the same way as in RoleSave before the existence lookup.
            string name = req.BodyString("name") == null ? "" : req.BodyString("name").Trim();
            List<string> perms = JsonStringArray(body, "perms");
            ApiServer.ValidatePerms(perms);
            var db = ctx.Db.Db();
            // A missing role gets 404 before the built-in test, so IsBuiltInRole is only asked
            // about names that exist.
            if (db.Query("SELECT name FROM roles WHERE name = ?", name).IsEmpty())
            {
                throw ApiException.NotFound("角色不存在");
            }
            // 内置角色不可改
            if (ApiServer.IsBuiltInRole(ctx, name))
            {
                throw ApiException.BadRequest("内置角色不可修改");
            }
            // 校验：移除 BACK_ROLE 前至少保留一名启用账号能进角色管理
            if (!db.Query("SELECT perm FROM role_permissions WHERE role = ? AND perm = ?",
                    name, "BACK_ROLE").IsEmpty() && !perms.Contains("BACK_ROLE"))
            {
                // Reached only when the role currently holds BACK_ROLE and the new perms drop it.
                // Example: role R has BACK_ROLE and two enabled users, and no enabled user of any
                // other role holds BACK_ROLE. COUNT(*) is 2 > 0 and CountRoleAdmins(ctx, R) is 0,
                // so the update is refused. If R has no enabled users, the change goes through
                // whatever the outside count is.
                if (Convert.ToInt64(db.Scalar(
                        "SELECT COUNT(*) FROM users WHERE status = 1 AND role = ?", name)) > 0L
                    && CountRoleAdmins(ctx, name) == 0L)
                {
                    throw ApiException.Conflict("至少保留一名拥有「角色权限」的启用账号（该角色是唯一入口）");
                }
            }
            // The permission set is replaced by deleting every row and re-inserting, grouped in
            // one InTransaction call; sending the same set again still rewrites every row.
            db.InTransaction(delegate
            {
                db.Exec("DELETE FROM role_permissions WHERE role = ?", name);
                foreach (string perm in perms)
                {
                    db.Exec("INSERT INTO role_permissions(role, perm) VALUES(?,?)", name, perm);
                }
            });
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "role.update", name, "权限 " + perms.Count + " 项");
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>删除角色。path：name。参数校验失败抛 400；admin 或 BACK_ROLE 权限。</summary>
        public static ApiResponse RoleDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            // The name comes from the path untrimmed, so it must match the stored name exactly.
            string name = req.PathParam("name");
            var db = ctx.Db.Db();
            if (db.Query("SELECT name FROM roles WHERE name = ?", name).IsEmpty())
            {
                throw ApiException.NotFound("角色不存在");
            }
            // Built-in status is checked only after existence, matching the order in RoleUpdate.
            if (ApiServer.IsBuiltInRole(ctx, name))
            {
                throw ApiException.BadRequest("内置角色不可删除");
            }
            // Any user row with this role blocks deletion, whether enabled or disabled, so this
            // path never leaves users pointing at a deleted role.
            if (!db.Query("SELECT username FROM users WHERE role = ?", name).IsEmpty())
            {
                throw ApiException.Conflict("角色下仍有账号，请先转移或删除账号");
            }
            // Permission rows are removed before the role row, both inside one InTransaction call.
            db.InTransaction(delegate
            {
                db.Exec("DELETE FROM role_permissions WHERE role = ?", name);
                db.Exec("DELETE FROM roles WHERE name = ?", name);
            });
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "role.delete", name, null);
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>账号列表。admin 或 BACK_ROLE 权限。</summary>
        public static ApiResponse UserList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            var list = new JArray();
            // Oldest accounts come first. The password column is not selected, so hashes are not
            // part of this response.
            foreach (Row user in ctx.Db.Db().Query(
                "SELECT username, role, status, create_time FROM users ORDER BY create_time"))
            {
                var o = new JObject();
                o["username"] = user.GetString("username");
                o["role"] = user.GetString("role");
                o["status"] = user.GetInt("status");
                o["createTime"] = user.GetString("create_time");
                list.Add(o);
            }
            return ApiResponse.Ok(list);
        }

        /// <summary>新增账号。body：username, password, role。参数校验失败抛 400；admin 或 BACK_ROLE 权限。</summary>
        public static ApiResponse UserSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            // The username is trimmed, but the password is taken verbatim, so leading or trailing
            // spaces count toward its length and are hashed with it.
            string username = req.BodyString("username") == null ? "" : req.BodyString("username").Trim();
            string password = req.BodyString("password") == null ? "" : req.BodyString("password");
            string role = req.BodyString("role");
            if (username.Length == 0)
            {
                throw ApiException.BadRequest("用户名不能为空");
            }
            // Length counts UTF-16 chars: "abcde" (5) fails and "abcdef" (6) passes.
            if (password.Length < 6)
            {
                throw ApiException.BadRequest("密码至少 6 位");
            }
            var db = ctx.Db.Db();
            // The role is not trimmed and must match an existing roles.name exactly. A missing or
            // unknown role is a 400 here, not a 404.
            if (role == null || db.Query("SELECT name FROM roles WHERE name = ?", role).IsEmpty())
            {
                throw ApiException.BadRequest("角色不存在");
            }
            if (!db.Query("SELECT username FROM users WHERE username = ?", username).IsEmpty())
            {
                throw ApiException.Conflict("用户名已存在");
            }
            // New accounts start enabled (status 1). The password is stored only as the output of
            // Seeder.HashPassword.
            db.Exec("INSERT INTO users(username, password, role, status, create_time) VALUES(?,?,?,1,?)",
                username, Seeder.HashPassword(password), role, Seeder.Now());
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.save", username, "角色 " + role);
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>启停账号。body：username, status（1 启 / 0 停）。参数校验失败抛 400；admin 或 BACK_ROLE 权限。</summary>
        public static ApiResponse UserStatus(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session self = ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            string username = req.BodyString("username");
            // A missing status falls back to -1 and is refused. The cast truncates toward zero, so
            // 1.9 becomes 1 and 0.5 becomes 0, and both are accepted.
            int status = (int)req.BodyDouble("status", -1);
            if (status != 0 && status != 1)
            {
                throw ApiException.BadRequest("status 只能为 0/1");
            }
            var db = ctx.Db.Db();
            if (db.Query("SELECT username FROM users WHERE username = ?", username).IsEmpty())
            {
                throw ApiException.NotFound("用户不存在");
            }
            // Only disabling oneself is blocked; setting one's own status to 1 passes. The
            // comparison is an exact, case-sensitive string match.
            if (status == 0 && self.Username.Equals(username))
            {
                throw ApiException.BadRequest("不能停用自己的账号");
            }
            // The status is written before any revocation. Enabling revokes nothing and leaves
            // revoked at 0.
            db.Exec("UPDATE users SET status = ? WHERE username = ?", status, username);
            // 停用时吊销该账号的在线会话，避免 token 残留
            int revoked = status == 0 ? ctx.Tokens.RevokeUser(username) : 0;
            // The detail reads e.g. "停用（吊销会话 2）" when two sessions were revoked, or just "启用" on
            // enable.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.status", username,
                (status == 1 ? "启用" : "停用") + (revoked > 0 ? "（吊销会话 " + revoked + "）" : ""));
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>重置账号密码并解除锁定。body：username, newPassword。参数校验失败抛 400；admin 或 BACK_ROLE 权限。</summary>
        public static ApiResponse UserResetPassword(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            string username = req.BodyString("username");
            // As in UserSave, the new password is untrimmed and needs at least 6 chars. The
            // username here is not trimmed.
            string newPassword = req.BodyString("newPassword") == null ? "" : req.BodyString("newPassword");
            if (newPassword.Length < 6)
            {
                throw ApiException.BadRequest("密码至少 6 位");
            }
            var db = ctx.Db.Db();
            if (db.Query("SELECT username FROM users WHERE username = ?", username).IsEmpty())
            {
                throw ApiException.NotFound("用户不存在");
            }
            // The same statement zeroes fail_count and clears lock_until, which is how the reset
            // also lifts a lockout.
            db.Exec("UPDATE users SET password = ?, fail_count = 0, lock_until = NULL WHERE username = ?",
                Seeder.HashPassword(newPassword), username);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.resetPassword", username, null);
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>变更账号角色。body：username, role。参数校验失败抛 400；admin 或 BACK_ROLE 权限。</summary>
        public static ApiResponse UserUpdate(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session self = ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            string username = req.BodyString("username") == null ? "" : req.BodyString("username").Trim();
            string role = req.BodyString("role") == null ? "" : req.BodyString("role").Trim();
            if (username.Length == 0)
            {
                throw ApiException.BadRequest("用户名不能为空");
            }
            if (role.Length == 0)
            {
                throw ApiException.BadRequest("角色不能为空");
            }
            var db = ctx.Db.Db();
            // A null from First() means no such user and becomes a 404. The row also supplies the
            // old role for the audit text.
            Row user = db.Query("SELECT username, role FROM users WHERE username = ?", username).First();
            if (user == null)
            {
                throw ApiException.NotFound("用户不存在");
            }
            // The self check comes after the existence check, so an unknown name always gets 404
            // first.
            if (self.Username.Equals(username))
            {
                throw ApiException.BadRequest("不能修改自己的角色，请由其他管理员操作");
            }
            if (db.Query("SELECT name FROM roles WHERE name = ?", role).IsEmpty())
            {
                throw ApiException.BadRequest("角色不存在");
            }
            // 校验：新角色无 BACK_ROLE 时，变更后至少保留一名拥有 BACK_ROLE 权限的启用账号
            if (db.Query("SELECT perm FROM role_permissions WHERE role = ? AND perm = ?",
                    role, "BACK_ROLE").IsEmpty())
            {
                // Runs only when the target role lacks BACK_ROLE. CountRoleAdmins(ctx, null)
                // counts every enabled account whose role holds BACK_ROLE. If the target is one of
                // them and the count is 1, the target is the last one and the move is refused; a
                // count of 2 lets it pass and leaves 1.
                if (IsRoleAdmin(ctx, username) && CountRoleAdmins(ctx, null) <= 1L)
                {
                    throw ApiException.Conflict("至少保留一名拥有「角色权限」的启用账号");
                }
            }
            string oldRole = user.GetString("role");
            // The role is written first, then revocation runs unconditionally, even when the new
            // role equals the old one.
            db.Exec("UPDATE users SET role = ? WHERE username = ?", role, username);
            // 角色变更后吊销旧会话，让下次登录按新角色生成权限集合
            int revoked = ctx.Tokens.RevokeUser(username);
            // The detail reads e.g. "角色 A → B（吊销会话 1）", and the bracket part appears only when
            // sessions were revoked.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.update", username,
                "角色 " + oldRole + " → " + role + (revoked > 0 ? "（吊销会话 " + revoked + "）" : ""));
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>删除账号。body：username。参数校验失败抛 400；admin 或 BACK_ROLE 权限。</summary>
        public static ApiResponse UserDelete(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session self = ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            string username = req.BodyString("username") == null ? "" : req.BodyString("username").Trim();
            if (username.Length == 0)
            {
                throw ApiException.BadRequest("用户名不能为空");
            }
            var db = ctx.Db.Db();
            // Existence, self and last-admin checks run in that order, all before any write.
            if (db.Query("SELECT username FROM users WHERE username = ?", username).IsEmpty())
            {
                throw ApiException.NotFound("用户不存在");
            }
            if (self.Username.Equals(username))
            {
                throw ApiException.BadRequest("不能删除自己的账号");
            }
            // 校验：删除后至少保留一名拥有 BACK_ROLE 权限的启用账号
            if (IsRoleAdmin(ctx, username))
            {
                // This is the same last-admin rule as UserUpdate. A disabled account, or one whose
                // role lacks BACK_ROLE, skips the count entirely.
                if (CountRoleAdmins(ctx, null) <= 1L)
                {
                    throw ApiException.Conflict("至少保留一名拥有「角色权限」的启用账号");
                }
            }
            // The row is deleted before sessions are revoked. The revoked count goes into the
            // audit detail only when it is nonzero.
            db.Exec("DELETE FROM users WHERE username = ?", username);
            int revoked = ctx.Tokens.RevokeUser(username);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.delete", username, revoked > 0 ? "吊销会话 " + revoked : null);
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>判断账号是否为角色管理员（启用账号且所在角色拥有 BACK_ROLE 权限）。</summary>
        private static bool IsRoleAdmin(ApiContext ctx, string username)
        {
            // Returns true only when the user exists, is enabled, and the user's role has a
            // role_permissions row for BACK_ROLE. Unknown or disabled users give false.
            return !ctx.Db.Db().Query(
                "SELECT rp.perm FROM users u JOIN role_permissions rp ON rp.role = u.role AND rp.perm = ? WHERE u.status = 1 AND u.username = ?",
                "BACK_ROLE", username).IsEmpty();
        }

        /// <summary>
        /// 「角色管理员」总数（status=1 且所在角色拥有 BACK_ROLE）。
        /// <paramref name="excludeRole"/> 不为 null 时，只统计角色不属于该角色的管理员数，
        /// 用于「除将变更的角色外还有几个管理员」的校验口径。
        /// </summary>
        private static long CountRoleAdmins(ApiContext ctx, string excludeRole)
        {
            // The join keeps only users whose role has the BACK_ROLE row, and status = 1 limits
            // the count to enabled accounts.
            string sql = "SELECT COUNT(*) FROM users u JOIN role_permissions rp ON rp.role = u.role AND rp.perm = ? WHERE u.status = 1";
            if (excludeRole == null)
            {
                return Convert.ToInt64(ctx.Db.Db().Scalar(sql, "BACK_ROLE"));
            }
            // With excludeRole set, the same count skips users of that role. RoleUpdate uses this
            // to ask how many admins remain outside the role being edited.
            return Convert.ToInt64(ctx.Db.Db().Scalar(sql + " AND u.role <> ?", "BACK_ROLE", excludeRole));
        }

        /// <summary>
        /// 操作日志查询。按日期 / 起始时间 / 操作人 / 操作类型筛选。admin 或 BACK_SETTING_BACKUP 权限。
        /// 参数：date（YYYY-MM-DD，单日）/from（起始时间 YYYY-MM-DD HH:mm:ss）/operator/action/limit。
        /// </summary>
        public static ApiResponse OperationLogList(ApiRequest req, ApiContext ctx)
        {
            // This list is gated by BACK_SETTING_BACKUP rather than the BACK_ROLE used by the
            // other handlers in this class.
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            // 解析 limit：缺省/空时为 0，显式非整数抛 400
            int limit;
            string limitRaw = req.QueryParam("limit");
            // A missing, empty or whitespace-only limit becomes 0; what 0 means is left to
            // OperationLog.List.
            if (limitRaw == null || limitRaw.Trim().Length == 0)
            {
                limit = 0;
            }
            else if (!int.TryParse(limitRaw.Trim(), NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out limit))
            {
                // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so " -5
                // " parses as -5. Values such as "1.5", "abc" or anything beyond int range fail
                // and give 400.
                throw ApiException.BadRequest("limit 必须是整数");
            }
            var arr = new JArray();
            try
            {
                // The date, from, operator and action filters go to OperationLog.List unparsed.
                // The loop sits inside the try, so an ArgumentException raised while enumerating
                // is caught too.
                foreach (Row row in OperationLog.List(ctx.Db.Db(), req.QueryParam("date"),
                             req.QueryParam("from"), req.QueryParam("operator"),
                             req.QueryParam("action"), limit))
                {
                    var o = new JObject();
                    o["id"] = row.GetLong("id");
                    o["operator"] = row.GetString("operator");
                    o["action"] = row.GetString("action");
                    o["target"] = row.GetString("target");
                    o["detail"] = row.GetString("detail");
                    o["createTime"] = row.GetString("create_time");
                    arr.Add(o);
                }
            }
            // 筛选参数非法时抛出的 ArgumentException 统一映射为 400
            catch (ArgumentException e)
            {
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException, so they also map to 400, with the exception message as the
                // response text.
                throw ApiException.BadRequest(e.Message);
            }
            return ApiResponse.Ok(arr);
        }

        /// <summary>
        /// 查询系统配置。返回 config 表所有键值（键名为蛇形命名）。
        /// allow_pos_quick_add：收银台是否允许快捷新增商品（0/1，整数，非布尔）。
        /// price_change_limit：改价上限（0 表示不限制）。
        /// allow_negative_stock：库存允许为负（0/1，整数，非布尔）。
        /// round_mode：抹零模式（none / floor_jiao / floor_yuan / round_jiao / round_yuan）。
        /// round_balance：0/1，整数，非布尔。
        /// admin 或 BACK_ROLE 权限。
        /// </summary>
        public static ApiResponse ConfigGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            JObject data = new JObject();
            // Every config row is returned under its stored key. Values go out as JSON strings,
            // e.g. "1" rather than 1.
            foreach (Row row in ctx.Db.Db().Query("SELECT key, value FROM config"))
            {
                data[row.GetString("key")] = row.GetString("value");
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>
        /// 收银端读取运行配置（非 admin 也可读，供判定是否允许快捷新增商品，
        /// 以及改价上限 / 抹零模式等）。
        /// 仅暴露开放配置项，不含任何敏感值；已登录账号均可读取。
        /// </summary>
        public static ApiResponse ConfigRuntime(ApiRequest req, ApiContext ctx)
        {
            // Only a login is required, not a permission. The fixed IN list limits output to six
            // keys, and a key with no row is simply absent from the response.
            ApiServer.RequireLogin(req, ctx);
            JObject data = new JObject();
            foreach (Row row in ctx.Db.Db().Query(
                "SELECT key, value FROM config WHERE key IN ('allow_pos_quick_add','price_change_limit','allow_negative_stock','round_mode','round_balance','expiry_warn_days')"))
            {
                data[row.GetString("key")] = row.GetString("value");
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>
        /// 保存指定配置项。body 携带哪个 key 就写哪个，可一项或多项。
        /// 支持：allow_pos_quick_add（0/1）、price_change_limit（>=0）、allow_negative_stock（0/1）、round_mode、
        /// round_balance（0/1）、expiry_warn_days（0~365）。
        /// 未传入的 key 保持原值不变。参数校验失败或无配置项时抛 400。
        /// admin 或 BACK_ROLE 权限。
        /// </summary>
        public static ApiResponse ConfigSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            // Presence is tested separately from value, so each field is validated and written
            // only when sent. A body with none of the six keys gets a 400.
            bool hasQuickAdd = ApiServer.HasBodyKey(req, "allow_pos_quick_add");
            bool hasLimit = ApiServer.HasBodyKey(req, "price_change_limit");
            bool hasNegative = ApiServer.HasBodyKey(req, "allow_negative_stock");
            bool hasRound = ApiServer.HasBodyKey(req, "round_mode");
            bool hasRoundBalance = ApiServer.HasBodyKey(req, "round_balance");
            bool hasExpiryWarn = ApiServer.HasBodyKey(req, "expiry_warn_days");
            if (!hasQuickAdd && !hasLimit && !hasNegative && !hasRound && !hasRoundBalance && !hasExpiryWarn)
            {
                throw ApiException.BadRequest("没有可保存的配置项");
            }
            // All parsing and range checks finish before the transaction, so one bad field rejects
            // the whole request and nothing is written.
            int quickAdd = 0;
            if (hasQuickAdd)
            {
                // BodyDouble falls back to -1, which lies outside every accepted range, so a
                // fallback value is rejected. The int cast truncates toward zero.
                quickAdd = (int)req.BodyDouble("allow_pos_quick_add", -1);
                if (quickAdd != 0 && quickAdd != 1)
                {
                    throw ApiException.BadRequest("allow_pos_quick_add 只能为 0/1");
                }
            }
            int limit = 0;
            if (hasLimit)
            {
                // Truncation means 12.9 is saved as 12, and -0.5 becomes 0, which passes the >= 0
                // check.
                limit = (int)req.BodyDouble("price_change_limit", -1);
                if (limit < 0)
                {
                    throw ApiException.BadRequest("改价上限不能为负（0=不限制）");
                }
            }
            int negative = 0;
            if (hasNegative)
            {
                negative = (int)req.BodyDouble("allow_negative_stock", -1);
                if (negative != 0 && negative != 1)
                {
                    throw ApiException.BadRequest("allow_negative_stock 只能为 0/1");
                }
            }
            string round = "";
            if (hasRound)
            {
                // Validity is decided by RoundOff.Valid, and the string is stored exactly as
                // given, with no trimming.
                round = req.BodyString("round_mode", "");
                if (!RoundOff.Valid(round))
                {
                    throw ApiException.BadRequest(
                        "抹零模式不合法（可选 none/floor_jiao/floor_yuan/round_jiao/round_yuan）");
                }
            }
            int roundBalance = 0;
            if (hasRoundBalance)
            {
                roundBalance = (int)req.BodyDouble("round_balance", -1);
                if (roundBalance != 0 && roundBalance != 1)
                {
                    throw ApiException.BadRequest("round_balance 只能为 0/1");
                }
            }
            int expiryWarn = 0;
            if (hasExpiryWarn)
            {
                // The range is inclusive: 0 and 365 pass and 366 fails. A value of 365.9 truncates
                // to 365 and passes.
                expiryWarn = (int)req.BodyDouble("expiry_warn_days", -1);
                if (expiryWarn < 0 || expiryWarn > 365)
                {
                    throw ApiException.BadRequest("临期提醒天数应在 0~365 之间");
                }
            }

            var db = ctx.Db.Db();
            // The first five keys use UPDATE, which changes only an existing config row.
            // expiry_warn_days uses INSERT OR REPLACE, so its row is created when absent.
            db.InTransaction(delegate
            {
                if (hasQuickAdd)
                {
                    db.Exec("UPDATE config SET value = ? WHERE key = 'allow_pos_quick_add'", quickAdd.ToString(CultureInfo.InvariantCulture));
                }
                if (hasLimit)
                {
                    db.Exec("UPDATE config SET value = ? WHERE key = 'price_change_limit'", limit.ToString(CultureInfo.InvariantCulture));
                }
                if (hasNegative)
                {
                    db.Exec("UPDATE config SET value = ? WHERE key = 'allow_negative_stock'", negative.ToString(CultureInfo.InvariantCulture));
                }
                if (hasRound)
                {
                    db.Exec("UPDATE config SET value = ? WHERE key = 'round_mode'", round);
                }
                if (hasRoundBalance)
                {
                    db.Exec("UPDATE config SET value = ? WHERE key = 'round_balance'", roundBalance.ToString(CultureInfo.InvariantCulture));
                }
                if (hasExpiryWarn)
                {
                    db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('expiry_warn_days', ?)", expiryWarn.ToString(CultureInfo.InvariantCulture));
                }
            });
            // Builds the audit detail in a fixed key order, adding ", " only after something has
            // been appended. Body {price_change_limit: 5, round_mode: "floor_jiao"} gives
            // "price_change_limit=5, round_mode=floor_jiao".
            var changed = new StringBuilder();
            // The first key needs no separator check because nothing can precede it.
            if (hasQuickAdd) changed.Append("allow_pos_quick_add=").Append(quickAdd);
            if (hasLimit)
            {
                if (changed.Length > 0) changed.Append(", ");
                changed.Append("price_change_limit=").Append(limit);
            }
            if (hasNegative)
            {
                if (changed.Length > 0) changed.Append(", ");
                changed.Append("allow_negative_stock=").Append(negative);
            }
            if (hasRound)
            {
                if (changed.Length > 0) changed.Append(", ");
                changed.Append("round_mode=").Append(round);
            }
            if (hasRoundBalance)
            {
                if (changed.Length > 0) changed.Append(", ");
                changed.Append("round_balance=").Append(roundBalance);
            }
            if (hasExpiryWarn)
            {
                if (changed.Length > 0) changed.Append(", ");
                changed.Append("expiry_warn_days=").Append(expiryWarn);
            }
            // The target is null because a config save is not tied to a single object; the changed
            // keys carry the detail.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "config.save", null, changed.ToString());
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>从 JSON body 取字符串数组（如 perms）；缺省/非数组返回空列表。</summary>
        internal static List<string> JsonStringArray(JObject body, string key)
        {
            var list = new List<string>();
            // body[key] is null for a missing key. Any non-array value, such as a string or
            // object, also yields an empty list.
            JToken arr = body[key];
            if (arr != null && arr.Type == JTokenType.Array)
            {
                foreach (JToken t in (JArray)arr)
                {
                    // A JSON null element becomes "". Other values are converted by
                    // Value<string>(), so a number 5 becomes "5". Order and duplicates are kept as
                    // sent.
                    list.Add(t.Value<string>() == null ? "" : t.Value<string>());
                }
            }
            return list;
        }
    }
}
