/*
 * Handles the login, permission lookup, logout and password change endpoints; each takes an
 * ApiRequest and ApiContext and returns an ApiResponse or throws ApiException. Login passes two
 * failure guards before it checks the password: a throttle in ctx.Tokens keyed by account and
 * source IP, and the fail_count/lock_until columns of the users row. On success it resets both
 * guards, claims a device slot for non-loopback callers, loads the role's permissions and creates
 * a session token. Revoke frees that slot with the same IP-and-header key, and both permission
 * responses share SortedPerms.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarnoVik.Core.Db;
using GarnoVik.Core.License;

namespace GarnoVik.Core.Http
{
    internal static class AuthHandlers
    {
        /// <summary>
        /// 登录：账号 + 来源 IP 失败节流、users 表 3 次错锁 10 分钟、停用校验。
        /// 登录时按角色基线读取权限，不回写 role_permissions。
        /// </summary>
        public static ApiResponse Login(ApiRequest req, ApiContext ctx)
        {
            var username = req.BodyString("username");
            var password = req.BodyString("password");
            // Username is rejected when blank or whitespace-only, but password only when empty, so
            // a password of spaces still goes on to verification.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                throw ApiException.BadRequest("用户名和密码不能为空");
            var account = username.Trim();
            // The throttle key joins the trimmed account and the source IP, so failures from one
            // IP do not throttle the same account from another IP.
            var key = account + ":" + req.RemoteIp;

            // The throttle is checked before any database read, so a blocked key never reaches the
            // users table.
            if (ctx.Tokens.LoginBlocked(key))
                throw ApiException.Locked("登录失败次数过多，请 60 秒后重试");

            var rows = ctx.Db.Db().Query("SELECT * FROM users WHERE username = ?", account);
            if (rows.IsEmpty()) throw new ApiException(401, "UNAUTHORIZED", "用户名或密码错误");
            var u = rows.First();
            // Any status other than exactly 1 is refused, before the lock and password checks run.
            if (u.GetInt("status") != 1) throw new ApiException(403, "USER_DISABLED", "账号已停用");

            // 先校验锁定截止时间：过期放行
            var lockUntil = u.GetString("lock_until");
            if (!string.IsNullOrEmpty(lockUntil))
            {
                // A negative parse result does not count as a lock, and a lock_until in the past
                // lets the login go on to the password check.
                long lockMs = LicenseService.ParseDateTime(lockUntil);
                if (lockMs >= 0 && ApiServer.NowMs() < lockMs)
                    throw ApiException.Locked("密码错误次数过多，账号已锁定至 " + lockUntil);
            }
            if (!Seeder.VerifyPassword(password, u.GetString("password")))
            {
                ctx.Tokens.RecordFail(key);
                // This adds the current failure to the stored count. With fail_count 2, failCount
                // becomes 3, so the row is locked for 600_000 ms and fail_count returns to 0. With
                // fail_count 0, the value 1 is simply stored.
                int failCount = u.GetInt("fail_count") + 1;
                if (failCount >= 3)
                    // 锁定 10 分钟，计数归零
                    ctx.Db.Db().Exec("UPDATE users SET fail_count = 0, lock_until = ? WHERE username = ?",
                        LicenseService.IsoNow(ApiServer.NowMs() + 600_000), account);
                else
                    ctx.Db.Db().Exec("UPDATE users SET fail_count = ? WHERE username = ?", failCount, account);
                throw new ApiException(401, "UNAUTHORIZED", "用户名或密码错误");
            }
            // Counter and lock are cleared before the device check, so a login later denied by the
            // device limit still resets them.
            ctx.Db.Db().Exec("UPDATE users SET fail_count = 0, lock_until = NULL WHERE username = ?", account);
            ctx.Tokens.RecordSuccess(key);

            // 站点数护栏：本机 loopback 不计数、不因此拒绝；
            // 远端登录占一个设备槽（按来源 IP 与 x-device-mc 头定键）。
            if (!ApiServer.IsLoopback(req.RemoteIp))
            {
                // The device limit is read from the license service on each remote login.
                int max = ApiServer.LicenseServiceOf(ctx).SiteDevicesNow();
                // max<=0：不计数、不拒绝；否则最多 max 台设备同时在线（含主机）
                if (max >= 1)
                {
                    // The slot key combines the source IP with the optional x-device-mc header,
                    // and Revoke builds the same key to release the slot.
                    var deviceKey = DeviceSlots.KeyOf(req.RemoteIp, req.Header("x-device-mc"));
                    if (ctx.DeviceSlots.Handle(deviceKey, login: true, max) == DeviceSlots.Outcome.Denied)
                        throw new ApiException(403, "DEVICE_LIMIT",
                            "站点数已满（授权 " + max + " 台设备同时在线，含主机）：请让其它设备退出登录或关闭其 APP 后重试");
                }
            }

            // A role with no role_permissions rows yields an empty set and an empty permissions
            // array.
            var perms = new System.Collections.Generic.HashSet<string>();
            foreach (var pr in ctx.Db.Db().Query("SELECT perm FROM role_permissions WHERE role = ?", u.GetString("role")))
                perms.Add(pr.GetString("perm"));
            var loginToken = ctx.Tokens.CreateSession(u.GetString("username"), u.GetString("role"), perms);
            var loginData = new JObject
            {
                ["token"] = loginToken,
                ["username"] = u.GetString("username"),
                ["role"] = u.GetString("role"),
                ["permissions"] = SortedPerms(perms),
            };
            // 审计：登录事件落 audit_log，记录账号与来源 IP。
            ApiServer.Audit(ctx, u.GetString("username"), "auth.login", null,
                "角色 " + u.GetString("role") + (string.IsNullOrEmpty(req.RemoteIp) ? "" : " · IP " + req.RemoteIp));
            return ApiResponse.Ok(loginData);
        }

        /// <summary>当前身份的有效权限（角色基线，排序输出）。</summary>
        public static ApiResponse Permissions(ApiRequest req, ApiContext ctx)
        {
            // Permissions are re-read from role_permissions on every call, so the reply reflects
            // the current rows for the session's role.
            var s = ApiServer.RequireLogin(req, ctx);
            var perms = new System.Collections.Generic.HashSet<string>();
            foreach (var pr in ctx.Db.Db().Query("SELECT perm FROM role_permissions WHERE role = ?", s.Role))
                perms.Add(pr.GetString("perm"));
            return ApiResponse.Ok(new JObject
            {
                ["username"] = s.Username,
                ["role"] = s.Role,
                ["permissions"] = SortedPerms(perms),
            });
        }

        /// <summary>吊销当前 token；无对应会话时回报 false。</summary>
        public static ApiResponse Revoke(ApiRequest req, ApiContext ctx)
        {
            // A null session means the token has no session in the store; the reply then reports
            // revoked false, with no audit entry and no slot release.
            var before = ctx.Tokens.GetSession(req.Token);
            var data = new JObject();
            if (before == null)
            {
                data["revoked"] = false;
                data["reason"] = "服务 token 不做吊销";
                return ApiResponse.Ok(data);
            }
            // The session was captured before revoking so its username stays available for the
            // audit entry and the reply.
            ctx.Tokens.Revoke(req.Token);
            // 审计：登出落 audit_log。
            ApiServer.Audit(ctx, before.Username, "auth.logout", null, null);
            // 站点数护栏：归还远端设备占用的设备槽
            if (!ApiServer.IsLoopback(req.RemoteIp))
                ctx.DeviceSlots.Release(DeviceSlots.KeyOf(req.RemoteIp, req.Header("x-device-mc")));
            data["revoked"] = true;
            data["username"] = before.Username;
            return ApiResponse.Ok(data);
        }

        /// <summary>修改当前账号密码：校验原密码，新密码至少 6 位，并清除锁定状态。</summary>
        public static ApiResponse ChangePassword(ApiRequest req, ApiContext ctx)
        {
            var s = ApiServer.RequireLogin(req, ctx);
            string oldPassword = req.BodyString("oldPassword");
            string newPassword = req.BodyString("newPassword");
            if (string.IsNullOrEmpty(oldPassword)) throw ApiException.BadRequest("请输入原密码");
            // A null new password, or one shorter than 6 characters, is rejected: "12345" fails
            // and "123456" passes.
            if (newPassword == null || newPassword.Length < 6) throw ApiException.BadRequest("新密码至少 6 位");
            var rows = ctx.Db.Db().Query("SELECT password FROM users WHERE username = ?", s.Username);
            // A missing user row and a wrong old password produce the same error.
            if (rows.IsEmpty() || !Seeder.VerifyPassword(oldPassword, rows.First().GetString("password")))
                throw ApiException.BadRequest("原密码不正确");
            ctx.Db.Db().Exec(
                "UPDATE users SET password = ?, fail_count = 0, lock_until = NULL WHERE username = ?",
                Seeder.HashPassword(newPassword), s.Username);
            // 审计：改密落 audit_log。
            ApiServer.Audit(ctx, s.Username, "auth.changePassword", s.Username, null);
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>把权限集合按序数排序后输出为 JSON 数组。</summary>
        private static JArray SortedPerms(System.Collections.Generic.ICollection<string> perms)
        {
            var order = new System.Collections.Generic.List<string>(perms);
            // Ordinal comparison gives an order that does not depend on culture; for example, "Z"
            // sorts before "a".
            order.Sort(StringComparer.Ordinal);
            var arr = new JArray();
            foreach (var p in order) arr.Add(p);
            return arr;
        }
    }
}
