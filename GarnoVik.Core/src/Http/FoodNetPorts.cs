namespace GarnoVik.Core.Http;

/// <summary>
/// 网口常量：API 与发现广播。
/// </summary>
public static class FoodNetPorts
{
    /// <summary>API 端口起始。</summary>
    public const int Api = 18090;
    /// <summary>API 端口结束。</summary>
    public const int ApiEnd = 18099;
    /// <summary>发现广播端口。</summary>
    public const int Discovery = 18091;
}
