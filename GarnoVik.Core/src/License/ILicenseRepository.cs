namespace GarnoVik.Core.License;

/// <summary>
/// 授权仓库端口：本地状态 + 收银系统服务器交互。
/// </summary>
public interface ILicenseRepository
{
    /// <summary>读取当前状态。</summary>
    LicenseInfo Status();

    /// <summary>激活 license 离线密钥。</summary>
    LicenseInfo Activate(string code);

    /// <summary>试用期起算时刻与服务器校对。</summary>
    LicenseInfo AlignTrialStart(long serverFirstSeenMs);

    /// <summary>获取远程授权状态（与服务器对账）。</summary>
    RemoteLicenseInfo RemoteStatus(string serverUrl, string machineCode);

    /// <summary>远程吊销。</summary>
    LicenseInfo RemoteRevoke(string machineCode, string reason);

    /// <summary>保存门店信息。</summary>
    LicenseInfo SaveShopInfo(string shopName, string phone);

    /// <summary>申请远程授权。</summary>
    RemoteLicenseInfo Apply(string serverUrl, string shopName, string phone, string machineCode, string deviceInfo, string versionName);

    /// <summary>发起自助重置（返回提示信息）。</summary>
    string ResetRequest(string serverUrl, string shopName, string phone, string machineCode);

    /// <summary>查询自助重置状态。</summary>
    RemoteResetStatus QueryResetStatus(string serverUrl, string machineCode);

    /// <summary>输入重置码进行确认。</summary>
    void ResetConfirm(string serverUrl, string machineCode, string resetCode);

    /// <summary>保存本地 SERVER_URL。</summary>
    LicenseInfo SetServerUrl(string serverUrl);

    /// <summary>强制重置本地登录口令。</summary>
    void ForceResetPassword(string username, string code, string newPassword);

    /// <summary>提交反馈。</summary>
    string SubmitFeedback(string serverUrl, string shopName, string phone, string machineCode, string text);

    /// <summary>获取我的反馈列表。</summary>
    System.Collections.Generic.List<RemoteFeedbackItem> MyFeedback(string serverUrl, string machineCode);

    /// <summary>标记反馈已读。</summary>
    void FeedbackSeen(string serverUrl, string machineCode);
}
