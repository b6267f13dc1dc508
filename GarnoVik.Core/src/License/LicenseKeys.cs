namespace GarnoVik.Core.License;

/// <summary>运行时保留的公钥常量。</summary>
public static class LicenseKeys
{
    /// <summary>license 激活离线公钥（经 base64 编码）。</summary>
    public const string PublicKeyB64 =
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1fkkWyXWqVdGt6iik60eIhasM+00plv6tW/xWMa" +
        "8QXK1efL1aDYwKpuKUsUWaekLrGdrMEncHom5Wq215hdV1xrwleAKDPWOgTwdA8B2+FmkWkJQfpmSnyAuQtp" +
        "UecM16MAZcLd+Ec7ljlg3od+6DAoGrFE85A31JBngJhZQ7LpHXIADxgQhylxR1swlkSWRstNzPfyg9+mtB0F" +
        "Ej0PCq0Z32WxNeLTsAW8GOoj9JTUvsBQnbEVxrw8pOeyq50upzPYxmvKf3HZOowMBzz9nyDLnnYQPavoIJeP" +
        "1i7u0bAAYULcmk/NycOiuFkKdDu2PDJtpC7URH8dRKbP+1ve87QIDAQAB";
}
