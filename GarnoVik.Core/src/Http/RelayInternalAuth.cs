/*
 * Signs and checks internal relay requests with HMAC-SHA256 over method, path, timestamp and body.
 * Sign produces the hex digest. Verify rejects missing fields or out-of-window timestamps,
 * recomputes the digest with Sign, and compares it using FixedTimeEquals. The key is generated
 * when the class initializes, so a signature only verifies within the same process run.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GarnoVik.Core.Http
{
    // -------------------------------------------------------------
    // 本机服务作为 HTTP 客户端转发请求时使用的内部签名认证。
    //
    // 签名 = HMAC-SHA256(Secret, method \n path \n timestamp \n body) 的小写十六进制；
    // 校验时允许 5 分钟时钟偏差，并做常数时间比较。
    // -------------------------------------------------------------
    public static class RelayInternalAuth
    {
        // 两端共用的密钥：签名的 RelayClient 与验签的 ApiServer 在同一进程里，每次启动随机生成，不随程序发布
        public static readonly string Secret = NewSecret();
        private const long SkewMs = 5 * 60 * 1000L; // 5 分钟容忍时钟差

        public static string Sign(string method, string path, string timestamp, string body)
        {
            // A null body concatenates as empty, which matches Verify's body ?? "".
            string msg = method + "\n" + path + "\n" + timestamp + "\n" + body;
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
            {
                byte[] sig = h.ComputeHash(Encoding.UTF8.GetBytes(msg));
                StringBuilder sb = new StringBuilder(sig.Length * 2);
                foreach (byte b in sig) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        public static bool Verify(string method, string path, string timestamp, string signature, string body)
        {
            return Verify(method, path, timestamp, signature, body, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        // 显式传入当前时间的重载
        internal static bool Verify(string method, string path, string timestamp, string signature, string body, long nowMs)
        {
            if (method == null || path == null || timestamp == null || signature == null) return false;
            long ts;
            if (!long.TryParse(timestamp.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out ts)) return false;
            // Timestamps are Unix milliseconds; for example, one 300001 ms from now in either
            // direction fails.
            if (Math.Abs(nowMs - ts) > SkewMs) return false;
            // The timestamp is trimmed before signing and the signature is lower-cased, so the
            // signer must sign the trimmed timestamp, and upper-case hex is accepted.
            return FixedTimeEquals(Sign(method, path, timestamp.Trim(), body ?? ""), signature.Trim().ToLowerInvariant());
        }

        private static string NewSecret()
        {
            byte[] key = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            return Convert.ToBase64String(key);
        }

        // 常数时间字符串比较
        internal static bool FixedTimeEquals(string a, string b)
        {
            byte[] ab = Encoding.UTF8.GetBytes(a), bb = Encoding.UTF8.GetBytes(b);
            // Inputs of different lengths return at once; only equal-length inputs take the full
            // XOR pass.
            if (ab.Length != bb.Length) return false;
            int d = 0;
            for (int i = 0; i < ab.Length; i++) d |= ab[i] ^ bb[i];
            return d == 0;
        }
    }
}
