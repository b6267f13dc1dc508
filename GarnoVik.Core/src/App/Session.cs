/*
 * Holds the logged-in user's token, name, role and permissions, filled from a login JSON object
 * and cleared on logout; IsLoggedIn depends only on the token.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.App
{
    /// <summary>
    /// 当前登录会话：令牌、用户名、角色与权限列表。
    /// </summary>
    public sealed class Session
    {
        public string Token { get; private set; }
        public string Username { get; private set; }
        public string Role { get; private set; }
        public string[] Permissions { get; private set; } = Empty;

        public bool IsLoggedIn => !string.IsNullOrEmpty(Token);

        public void ApplyLogin(JObject data)
        {
            if (data == null) throw new ArgumentNullException("data");
            Token = (string)data["token"];
            Username = (string)data["username"];
            Role = (string)data["role"];
            // A missing or non-array permissions value gives an empty list, and null entries are
            // dropped, so Permissions is never null and HasPermission never matches null.
            var perms = data["permissions"] as JArray;
            Permissions = perms == null
                    ? Empty
                    : perms.Select(t => (string)t).Where(p => p != null).ToArray();
        }

        public bool HasPermission(string perm)
        {
            return perm != null && Array.IndexOf(Permissions, perm) >= 0;
        }

        public void Logout()
        {
            Token = null; Username = null; Role = null; Permissions = Empty;
        }

        /// <summary>
        /// Shared zero-length array used both as the initial value and after Logout.
        /// </summary>
        static readonly string[] Empty = new string[0];
    }
}
