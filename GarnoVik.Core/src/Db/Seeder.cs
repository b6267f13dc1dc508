/*
 * Fills a database with built-in roles, permission grants, first accounts, required config rows
 * and payment methods, and also hashes and checks passwords. Seed does all inserts inside one
 * db.InTransaction call and can run on every start: roles, grants and config rows use INSERT OR
 * IGNORE, while users and payment methods are only added when their table is empty. HashPassword
 * writes "pbkdf2$rounds$salt$digest" strings that VerifyPassword splits back apart, and any other
 * stored value is compared with the unsalted Sha256 hex instead.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GarnoVik.Core.Db
{
    /// <summary>
    /// 初始数据：内置角色与权限、首批账号（admin / cashier / waiter，密码 123456）、
    /// 代码按键直接改写的配置行、默认支付方式。每次启动都跑，已有的不动。
    /// </summary>
    public static class Seeder
    {
        /// <summary>初始账号的密码。</summary>
        private const string DefaultPassword = "123456";

        public static void Seed(ISqlDatabase db)
        {
            db.InTransaction(delegate
            {
                foreach (string role in PermissionPoints.BuiltInRoles)
                {
                    db.Exec("INSERT OR IGNORE INTO roles(name, built_in) VALUES(?,1)", role);
                    // Every role is checked against every permission point, and only the matching
                    // pairs are written.
                    foreach (string perm in PermissionPoints.All)
                    {
                        // 店长全部；收银全部前台权限；服务员开台、点菜、处理呼叫。
                        bool grant = "admin".Equals(role)
                            || ("cashier".Equals(role) && perm.StartsWith("POS_", StringComparison.Ordinal))
                            || ("waiter".Equals(role) && (perm == "POS_OPEN" || perm == "POS_ORDER" || perm == "POS_CALL"));
                        // INSERT OR IGNORE keeps repeated starts from failing or duplicating
                        // grants that already exist.
                        if (grant) db.Exec("INSERT OR IGNORE INTO role_permissions(role, perm) VALUES(?,?)", role, perm);
                    }
                }

                // 账号只在一个都没有时建：删掉的账号不会在下次启动时回来。
                if (Convert.ToInt64(db.Scalar("SELECT COUNT(1) FROM users"), CultureInfo.InvariantCulture) == 0L)
                {
                    // Each built-in role name becomes both the username and the role of its
                    // account, each with its own freshly salted hash of the same default password.
                    foreach (string role in PermissionPoints.BuiltInRoles)
                        db.Exec("INSERT INTO users(username, password, role, status, create_time) VALUES(?,?,?,1,?)",
                            role, HashPassword(DefaultPassword), role, Now());
                }

                // 这些键只被 UPDATE 改写，行必须先在。
                string[,] config =
                {
                    { "app_mode", "SINGLE" }, { "master_ip", "" },
                    { "allow_pos_quick_add", "0" }, { "price_change_limit", "0" }, { "allow_negative_stock", "0" },
                    { "round_mode", "none" }, { "round_balance", "0" },
                };
                // GetLength(0) counts the seven key/value rows. An existing key keeps its current
                // value, because IGNORE skips the default.
                for (int i = 0; i < config.GetLength(0); i++)
                    db.Exec("INSERT OR IGNORE INTO config(key, value) VALUES(?,?)", config[i, 0], config[i, 1]);

                if (Convert.ToInt64(db.Scalar("SELECT COUNT(1) FROM pay_methods"), CultureInfo.InvariantCulture) == 0L)
                {
                    string[] methods = { "现金", "微信", "支付宝", "会员余额" };
                    // The list index becomes the sort order, and only the first entry is marked
                    // built_in = 1.
                    for (int i = 0; i < methods.Length; i++)
                        db.Exec("INSERT INTO pay_methods(name, sort, enabled, built_in) VALUES(?,?,1,?)",
                            methods[i], i, i == 0 ? 1 : 0);
                }
            });
        }

        /// <summary>记录时间：本地时间 yyyy-MM-ddTHH:mm:ss.fff，字符串比较即时间先后。</summary>
        public static string Now()
        {
            // Fixed-width fields with a literal T and milliseconds, for example
            // 2024-03-05T09:07:01.250.
            return DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>存口令：PBKDF2-SHA256，每个口令一份随机盐，记作 pbkdf2$轮数$盐$摘要（Base64）。</summary>
        public static string HashPassword(string text)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            // With 16 salt bytes and a 32-byte digest, the Base64 parts are 24 and 44 characters
            // long, joined as pbkdf2$10000$salt$digest.
            return "pbkdf2$" + PasswordRounds.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(salt)
                + "$" + Convert.ToBase64String(Pbkdf2(text, salt, PasswordRounds));
        }

        /// <summary>核口令：认上面的格式，也认旧库里存的无盐 SHA-256（见 Sha256）。</summary>
        public static bool VerifyPassword(string text, string stored)
        {
            string[] parts = (stored ?? "").Split('$');
            // Anything without exactly four $-separated parts led by pbkdf2 is treated as a legacy
            // hex digest. A null stored value becomes "", which never equals a 64-character hash.
            if (parts.Length != 4 || parts[0] != "pbkdf2") return Sha256(text).Equals(stored);
            // The round count and salt come from the stored string, so hashes made with other
            // round counts still verify.
            byte[] actual = Pbkdf2(text, Convert.FromBase64String(parts[2]), int.Parse(parts[1], CultureInfo.InvariantCulture));
            return Http.RelayInternalAuth.FixedTimeEquals(Convert.ToBase64String(actual), parts[3]);
        }

        /// <summary>新存口令的 PBKDF2 轮数（NIST SP 800-63B 的下限）；旧口令按自己记下的轮数核。</summary>
        private const int PasswordRounds = 10000;

        private static byte[] Pbkdf2(string text, byte[] salt, int rounds)
        {
            // A null password is hashed as the empty string, here and in Sha256.
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(text ?? ""), salt, rounds, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }

        /// <summary>口令摘要：UTF-8 字节的 SHA-256，小写十六进制（旧库存的口令格式）。</summary>
        public static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }
    }
}
