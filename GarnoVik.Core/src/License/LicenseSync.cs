/*
 * Reconciles the local license with the registration server's record. Decide is a pure mapping
 * from the local and remote records to one of three action strings. SyncOnce fetches the remote
 * record through the repository, realigns the trial start when the machine is unlicensed, then
 * applies Decide's verdict or a phone change by revoking or activating through the same
 * repository.
 */
using System.Text.RegularExpressions;

namespace GarnoVik.Core.License;

/// <summary>与注册机对账：按注册机上的状态给本机开通 / 续期 / 换号 / 吊销，并校对试用期起点。</summary>
public static class LicenseSync
{
    public const string Activate = "ACTIVATE";
    public const string Revoke = "REVOKE";
    public const string None = "NONE";

    /// <summary>注册机回复 → 本机该做什么：REVOKE / ACTIVATE / NONE。</summary>
    public static string Decide(LicenseInfo local, RemoteLicenseInfo r)
    {
        if (r == null) return None;
        // A record that is already revoked locally yields None, so revocation is not repeated on
        // every sync.
        if (r.Revoked()) return local != null && "REVOKED" == local.Status ? None : Revoke;
        if (!r.ApprovedWithCode()) return None;
        if (local == null || !local.Licensed()) return Activate;
        // 已授权：只有期限或类型变了（续期 / 转永久）才换码
        bool perpetual = "PERPETUAL" == r.Kind;
        // Example: a local dated license and a remote dated one with a different ExpireAt give
        // Activate. A remote perpetual license while the local one is perpetual gives None,
        // whatever the dates say.
        return perpetual != local.Perpetual || (!perpetual && r.ExpireAt != local.ExpireAt) ? Activate : None;
    }

    /// <summary>向注册机查一次并照办；本机授权状态变了返回 true。注册机不通时什么也不做。</summary>
    public static bool SyncOnce(ILicenseRepository repo, LicenseInfo info)
    {
        if (repo == null || info == null || info.MachineCode.Length == 0) return false;
        // 没申请过、也从没授权过：注册机上还没有本机
        if (!info.Applied() && ("TRIAL" == info.Status || "TRIAL_EXPIRED" == info.Status)) return false;
        RemoteLicenseInfo r;
        try
        {
            r = repo.RemoteStatus(info.ServerUrl, info.MachineCode);
        }
        catch (LicenseException)
        {
            return false;
        }
        bool changed = false;
        try
        {
            if (!info.Licensed() && r.FirstSeenMs > 0)
            {
                LicenseInfo a = repo.AlignTrialStart(r.FirstSeenMs);
                // Alignment alone counts as a change when it moves the status or the days left,
                // even if no activation follows.
                changed = a.Status != info.Status || a.TrialDaysLeft != info.TrialDaysLeft;
            }
            string d = Decide(info, r);
            if (Revoke == d)
            {
                repo.RemoteRevoke(info.MachineCode, r.Message);
                return true;
            }
            // 换号生效：新码带着新手机号，激活即更新本机记录
            bool phoneChanged = info.Licensed() && r.ApprovedWithCode() && Digits(r.Phone).Length > 0 && Digits(r.Phone) != Digits(info.Phone);
            if (Activate == d || phoneChanged)
            {
                repo.Activate(r.LicenseCode);
                return true;
            }
        }
        catch (LicenseException)
        {
            // 下发的码本机用不了（过期 / 机器码不符）：保持原状态
        }
        return changed;
    }

    private static string Digits(string s)
    {
        return Regex.Replace(s ?? "", "[^0-9]", "");
    }
}
