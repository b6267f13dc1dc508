/*
 * Plain records for three registration-server replies, each filled by a static From that reads
 * named JSON keys through LicenseJson with fallbacks for absent keys. Small predicates on the
 * records give callers the status checks they branch on, such as approved-with-code or
 * reset-ready.
 */
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core.License;

/// <summary>注册机上本机授权申请的状态（/api/license/apply、/api/license/status 的 data）。</summary>
public class RemoteLicenseInfo
{
    public string Status = "";          // PENDING / APPROVED / REJECTED / REVOKED
    public string LicenseCode = "";     // 服务商通过后下发的授权码
    public string Kind = "";            // DATED / PERPETUAL
    public string ExpireAt = "";        // yyyy-MM-dd
    public string Phone = "";           // 注册机记录的手机号
    public string PendingPhone = "";    // 待确认的换号
    public string RenewAt = "";         // 续期申请时间（空 = 无待处理续期）
    public bool ChangeCancelled;        // 上一条换号申请已撤销
    public long FirstSeenMs;            // 注册机首次见到本机的时刻（试用期对齐）
    public string Message = "";

    /// <summary>
    /// From upper-cases Status, so these exact comparisons accept any casing from the server.
    /// </summary>
    public bool Pending() { return "PENDING".Equals(Status); }

    public bool Revoked() { return "REVOKED".Equals(Status); }

    /// <summary>
    /// Approval without a license code is not enough, and LicenseSync treats such a reply as
    /// nothing to do.
    /// </summary>
    public bool ApprovedWithCode() { return "APPROVED".Equals(Status) && LicenseCode.Length > 0; }

    /// <summary>从 JObject 解析。</summary>
    public static RemoteLicenseInfo From(JObject o)
    {
        var x = new RemoteLicenseInfo();
        x.Status = LicenseJson.Str(o, "status", "").ToUpperInvariant();
        // The license code is trimmed so stray whitespace neither breaks activation nor makes an
        // empty code look present.
        x.LicenseCode = LicenseJson.Str(o, "licenseCode", "").Trim();
        x.Kind = LicenseJson.Str(o, "kind", "").ToUpperInvariant();
        x.ExpireAt = LicenseJson.Str(o, "expireAt", "");
        x.Phone = LicenseJson.Str(o, "phone", "");
        x.PendingPhone = LicenseJson.Str(o, "pendingPhone", "");
        x.RenewAt = LicenseJson.Str(o, "renewAt", "");
        x.ChangeCancelled = LicenseJson.Bool(o, "changeCancelled", false);
        long first;
        // The value is read as text and parsed. Absent or non-numeric input leaves 0, which
        // LicenseSync treats as unknown and skips trial alignment.
        x.FirstSeenMs = long.TryParse(LicenseJson.Str(o, "firstSeenMs", "0"), out first) ? first : 0;
        x.Message = LicenseJson.Str(o, "message", "");
        return x;
    }
}

/// <summary>自助密码重置的处理状态（/api/license/reset-status 的 data）。</summary>
public class RemoteResetStatus
{
    public string ResetCode = "";       // 服务商处理后下发的重置码
    public string Message = "";

    /// <summary>
    /// A reset is ready once any non-blank code has arrived; From has already trimmed it.
    /// </summary>
    public bool Ready() { return ResetCode.Length > 0; }

    public static RemoteResetStatus From(JObject o)
    {
        var x = new RemoteResetStatus();
        x.ResetCode = LicenseJson.Str(o, "resetCode", "").Trim();
        x.Message = LicenseJson.Str(o, "message", "");
        return x;
    }
}

/// <summary>我的反馈（/api/feedback/mine 的 items 之一）。</summary>
public class RemoteFeedbackItem
{
    public string Id = "";
    public string Text = "";
    public string Reply = "";           // 服务商回复（空 = 未回复）
    public bool Seen;

    public static RemoteFeedbackItem From(JObject o)
    {
        var x = new RemoteFeedbackItem();
        x.Id = LicenseJson.Str(o, "id", "");
        x.Text = LicenseJson.Str(o, "text", "");
        x.Reply = LicenseJson.Str(o, "reply", "");
        x.Seen = LicenseJson.Bool(o, "seen", false);
        return x;
    }
}
