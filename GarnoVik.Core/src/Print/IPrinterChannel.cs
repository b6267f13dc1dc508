namespace GarnoVik.Core.Print;

/// <summary>
/// 票据机通讯通道接口。
/// </summary>
public interface IPrinterChannel
{
    /// <summary>向打印机发送一段 ESC/POS 原始字节。</summary>
    void Send(byte[] data);
}
