/*
 * Holds the shared transport and RSA key handling for the payment client. PayHttp.Send sends a
 * body with headers and reads the reply even under an error status. It then parses the reply as
 * JSON, and Str reads fields leniently as text. PayKeys walks a PEM or Base64 private key's DER
 * structure with ReadTag and ReadLength, unwrapping PKCS#8 to PKCS#1 when needed. It builds
 * RSAParameters from the result and signs with SHA-256 and PKCS#1 v1.5 padding.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.Pay
{
    /// <summary>支付客户端公用 HTTP：发送 JSON 请求并解析响应。</summary>
    internal static class PayHttp
    {
        /// <summary>发起一次 JSON 请求，解析为 JObject。</summary>
        internal static JObject Send(string method, string url, System.Collections.Generic.IDictionary<string, string> headers, string body, string label)
        {
            // The connect and read/write timeouts are both 20 seconds. With Expect100Continue off,
            // the body is sent without first waiting for an interim 100 reply.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.ServicePoint.Expect100Continue = false;
            string contentType = null;
            if (headers != null)
            {
                foreach (var kv in headers)
                {
                    // Content-Type 等受限头走属性；自定义头（Authorization 等）走通用集合。
                    if ("Content-Type".Equals(kv.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        contentType = kv.Value;
                    }
                    else
                    {
                        req.Headers[kv.Key] = kv.Value;
                    }
                }
            }
            if (contentType != null)
            {
                req.ContentType = contentType;
            }
            // A null body sends no content at all; an empty string still opens the request stream
            // with length 0.
            if (body != null)
            {
                // UTF-8 编码，ContentLength 为 UTF-8 字节数。
                byte[] payload = Encoding.UTF8.GetBytes(body);
                req.ContentLength = payload.Length;
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(payload, 0, payload.Length);
                }
            }
            WebResponse resp;
            try
            {
                resp = req.GetResponse();
            }
            catch (WebException we)
            {
                // HTTP 非 2xx 也可能返回 JSON，仍解析为模型再判失败
                if (we.Response == null)
                {
                    // Timeouts, name-resolution and connection failures carry no response, so they
                    // propagate unchanged to the caller.
                    throw;
                }
                resp = we.Response;
            }
            int httpStatus;
            string text;
            using (resp)
            {
                // The status code is kept only for the non-JSON error message. Valid JSON is
                // returned whatever the status.
                httpStatus = (int)((HttpWebResponse)resp).StatusCode;
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    text = sr.ReadToEnd();
                }
            }
            try
            {
                // JObject.Parse also rejects empty text and a top-level array, so those end up as
                // InvalidOperationException too.
                return JObject.Parse(text);
            }
            catch (Exception)
            {
                // 不是合法 JSON：把压缩空白后的响应开头带给调用方，便于判断是哪一方在回话。
                throw new InvalidOperationException(
                    label + "响应不是有效 JSON（HTTP " + httpStatus + "）: " + Trim(text));
            }
        }

        /// <summary>
        /// Collapses each run of whitespace to one space, trims the result, and caps it at 160
        /// characters plus an ellipsis. A 500-character HTML page becomes its first 160 characters
        /// followed by "…"; null becomes empty.
        /// </summary>
        internal static string Trim(string text)
        {
            if (text == null)
            {
                return "";
            }
            string t = Regex.Replace(text, "\\s+", " ").Trim();
            return t.Length > 160 ? t.Substring(0, 160) + "…" : t;
        }

        /// <summary>
        /// Returns empty for a null object, a missing key, a JSON null, or a value that cannot be
        /// read as a string, such as a nested object. Numbers and booleans come back as their text.
        /// </summary>
        internal static string Str(JObject o, string key)
        {
            JToken t;
            if (o == null || !o.TryGetValue(key, out t) || t == null || t.Type == JTokenType.Null)
            {
                return "";
            }
            try
            {
                return t.Value<string>() ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Turns PEM or bare Base64 private keys into RSAParameters by reading only the DER fields the
    /// signer needs, and signs data with them.
    /// </summary>
    public static class PayKeys
    {
        /// <summary>解析 PEM 私钥（支持 PKCS#1 / PKCS#8），转为 RSAParameters。不支持加密私钥。</summary>
        public static System.Security.Cryptography.RSAParameters ParsePrivateKey(string pemOrBase64)
        {
            if (pemOrBase64 == null || pemOrBase64.Trim().Length == 0)
            {
                throw new ArgumentException("私钥为空");
            }
            string text = pemOrBase64.Trim();
            // Encrypted keys are rejected before any decoding, since this parser reads only plain
            // key structures.
            if (text.Contains("ENCRYPTED PRIVATE KEY"))
            {
                throw new ArgumentException("不支持加密私钥，请改用未加密的 PEM 私钥");
            }
            // The format is detected from the PKCS#1 header alone. Any other input, bare Base64
            // without headers included, is treated as PKCS#8.
            bool isPkcs1 = text.Contains("BEGIN RSA PRIVATE KEY");
            // Removes every -----…----- armor line and then all whitespace, leaving only the
            // Base64 payload.
            string b64 = Regex.Replace(text, "-----[^-]+-----", "");
            b64 = Regex.Replace(b64, "\\s", "");
            if (b64.Length == 0)
            {
                throw new ArgumentException("私钥内容为空（应为 PEM 格式）");
            }
            byte[] der;
            try
            {
                der = Convert.FromBase64String(b64);
            }
            catch (FormatException)
            {
                throw new ArgumentException("私钥 Base64 解析失败，请检查粘贴内容是否完整");
            }
            // PKCS#8 input is first unwrapped to the embedded PKCS#1 structure, so both formats
            // reach the same field reader.
            return isPkcs1 ? ParsePkcs1(der) : ParsePkcs1(UnwrapPkcs8(der));
        }

        /// <summary>RSA2 SHA256withRSA 签名（Windows 上用 RSACng，其余平台 RSA.Create；PKCS#1 v1.5 填充）。</summary>
        public static byte[] Sha256RsaSign(System.Security.Cryptography.RSAParameters key, byte[] data)
        {
            using (var alg = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new System.Security.Cryptography.RSACng() : System.Security.Cryptography.RSA.Create())
            {
                // ImportParameters depends on the lengths ParsePkcs1 sets up: D as long as the
                // modulus, and the CRT values half of it.
                alg.ImportParameters(key);
                return alg.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            }
        }

        // PKCS#8 PrivateKeyInfo 外层：SEQUENCE { INTEGER version, SEQUENCE AlgId { OID rsaEncryption, ... }, OCTET STRING { PKCS#1 PrivateKey } }
        private static byte[] UnwrapPkcs8(byte[] pkcs8)
        {
            // Reads the outer SEQUENCE, then steps over the version INTEGER and the
            // AlgorithmIdentifier SEQUENCE by their lengths. It returns the OCTET STRING contents,
            // which hold the PKCS#1 key.
            int outerPos = 0;
            byte[] outer = ReadTag(pkcs8, ref outerPos, 0x30);
            int pos = 0;
            ReadTag(outer, ref pos, 0x02); // version
            ReadTag(outer, ref pos, 0x30); // algorithm id
            return ReadTag(outer, ref pos, 0x04);
        }

        // PKCS#1 RSAPrivateKey：SEQUENCE { INTEGER 0, INTEGER n, INTEGER e, INTEGER d, INTEGER p, INTEGER q, INTEGER dP, INTEGER dQ, INTEGER qInv }
        private static System.Security.Cryptography.RSAParameters ParsePkcs1(byte[] pkcs1)
        {
            // Fields are read in fixed order, and each INTEGER loses its DER sign-padding zeros.
            // Then D is padded to the modulus length and the CRT fields to half of it, rounded up.
            // For a 2048-bit key, a 257-byte modulus with a leading 0x00 trims to 256 bytes, so
            // half is 128 and a 127-byte P gains one leading zero.
            int pos = 0;
            byte[] seq = ReadTag(pkcs1, ref pos, 0x30);
            int i = 0;
            ReadTag(seq, ref i, 0x02); // version
            byte[] modulus = TrimLeadingZeros(ReadTag(seq, ref i, 0x02));
            int half = (modulus.Length + 1) / 2;
            return new System.Security.Cryptography.RSAParameters
            {
                Modulus = modulus,
                Exponent = TrimLeadingZeros(ReadTag(seq, ref i, 0x02)),
                D = PadLeft(TrimLeadingZeros(ReadTag(seq, ref i, 0x02)), modulus.Length),
                P = PadLeft(TrimLeadingZeros(ReadTag(seq, ref i, 0x02)), half),
                Q = PadLeft(TrimLeadingZeros(ReadTag(seq, ref i, 0x02)), half),
                DP = PadLeft(TrimLeadingZeros(ReadTag(seq, ref i, 0x02)), half),
                DQ = PadLeft(TrimLeadingZeros(ReadTag(seq, ref i, 0x02)), half),
                InverseQ = PadLeft(TrimLeadingZeros(ReadTag(seq, ref i, 0x02)), half)
            };
        }

        // 左侧补 0x00 至指定长度
        private static byte[] PadLeft(byte[] value, int length)
        {
            // A value already at or above the target length is returned unchanged, never
            // truncated.
            if (value.Length >= length)
            {
                return value;
            }
            byte[] padded = new byte[length];
            Array.Copy(value, 0, padded, length - value.Length, value.Length);
            return padded;
        }

        /// <summary>
        /// Reads one DER element with the expected tag at pos, advances pos past it and returns a
        /// copy of its contents. A wrong tag, the end of the buffer, or a length running past the
        /// buffer throws CryptographicException.
        /// </summary>
        private static byte[] ReadTag(byte[] buffer, ref int pos, byte expectedTag)
        {
            if (pos >= buffer.Length || buffer[pos] != expectedTag)
            {
                throw new System.Security.Cryptography.CryptographicException("DER: 标记不符（期望 0x" + expectedTag.ToString("X2") + "）");
            }
            pos++;
            int len = ReadLength(buffer, ref pos);
            if (pos + len > buffer.Length)
            {
                throw new System.Security.Cryptography.CryptographicException("DER: 长度越界");
            }
            byte[] value = new byte[len];
            Array.Copy(buffer, pos, value, 0, len);
            pos += len;
            return value;
        }

        /// <summary>
        /// In short form, one byte below 0x80 is the length itself. In long form, the low 7 bits
        /// count the big-endian length bytes that follow, 1 to 4, so 0x82 0x01 0x0A gives 266. A
        /// count of 0 or more than 4 is rejected.
        /// </summary>
        private static int ReadLength(byte[] buffer, ref int pos)
        {
            if (pos >= buffer.Length)
            {
                throw new System.Security.Cryptography.CryptographicException("DER: 长度域缺失");
            }
            int first = buffer[pos++];
            if (first < 0x80)
            {
                return first;
            }
            int count = first & 0x7F;
            if (count < 1 || count > 4 || pos + count > buffer.Length)
            {
                throw new System.Security.Cryptography.CryptographicException("DER: 长度域非法");
            }
            int len = 0;
            for (int k = 0; k < count; k++)
            {
                len = (len << 8) | buffer[pos++];
            }
            return len;
        }

        // 去掉 DER 整数的前导 0x00（至少保留一个字节）
        private static byte[] TrimLeadingZeros(byte[] value)
        {
            // Returns the same array when it has no leading zero. Otherwise it copies the rest, so
            // {0x00, 0xC1, 0x05} becomes {0xC1, 0x05}.
            int i = 0;
            while (i < value.Length - 1 && value[i] == 0)
            {
                i++;
            }
            if (i == 0)
            {
                return value;
            }
            byte[] trimmed = new byte[value.Length - i];
            Array.Copy(value, i, trimmed, 0, trimmed.Length);
            return trimmed;
        }
    }
}
