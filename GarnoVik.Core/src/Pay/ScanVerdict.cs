namespace GarnoVik.Core.Pay;

/// <summary>扫码结果。</summary>
public enum ScanVerdict
{
    /// <summary>等待支付。</summary>
    Pending,
    /// <summary>已支付。</summary>
    Paid,
    /// <summary>支付失败。</summary>
    Failed
}
