namespace GarnoVik.Core.License;

/// <summary>server_url 配置键与默认值（license 远程服务器地址）。</summary>
public static class LicenseConfig
{
    /// <summary>配置表键名。</summary>
    public const string KServerUrl = "license_server";
    /// <summary>默认服务器地址。</summary>
    public const string DefaultServerUrl = "http://license-server.example";
}
