/*
 * Turns the text form of an RSA public key into RSAParameters: base64url text becomes DER bytes,
 * then the DER SubjectPublicKeyInfo yields the modulus and exponent.
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace GarnoVik.Core.License;

/// <summary>RSA 公钥 / base64url 读取工具（授权码验签用）。</summary>
public static class RsaKeyIo
{
    /// <summary>base64url（- _ 无填充）→ 字节。</summary>
    public static byte[] Base64UrlDecode(string s)
    {
        string b = (s ?? "").Replace('-', '+').Replace('_', '/');
        // Padding restores a multiple of four: a 6-character input gets "==" and a 7-character one
        // gets "=". A remainder of 1 is left as is, and Convert.FromBase64String rejects it.
        switch (b.Length % 4)
        {
            case 2: b += "=="; break;
            case 3: b += "="; break;
        }
        return Convert.FromBase64String(b);
    }

    /// <summary>X.509 SubjectPublicKeyInfo（DER）→ RSA 公钥参数。</summary>
    public static RSAParameters DecodeSubjectPublicKeyInfo(byte[] der)
    {
        AsnReader spki = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        AsnReader alg = spki.ReadSequence();
        if (alg.ReadObjectIdentifier() != "1.2.840.113549.1.1.1") throw new CryptographicException("不是 RSA 公钥");
        // The BIT STRING holds a nested DER SEQUENCE of the modulus then the exponent, read in
        // that order.
        AsnReader key = new AsnReader(spki.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
        return new RSAParameters
        {
            Modulus = Unsigned(key.ReadIntegerBytes().ToArray()),
            Exponent = Unsigned(key.ReadIntegerBytes().ToArray())
        };
    }

    // DER 整数带符号位：去掉前导 0。
    private static byte[] Unsigned(byte[] v)
    {
        int i = 0;
        while (i < v.Length - 1 && v[i] == 0) i++;
        byte[] r = new byte[v.Length - i];
        Array.Copy(v, i, r, 0, r.Length);
        return r;
    }
}
