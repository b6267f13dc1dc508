using System.Collections.Generic;

namespace GarnoVik.Core
{
    /// <summary>权限点字典与内置角色。</summary>
    public static class PermissionPoints
    {
        /// <summary>全部权限点：前台 POS_*，后台 BACK_*。</summary>
        public static readonly IList<string> All = new List<string>
        {
            "POS_OPEN", "POS_ORDER", "POS_SETTLE", "POS_DISCOUNT", "POS_VOID", "POS_SOLDOUT", "POS_CALL",
            "POS_SHIFT", "POS_REPRINT", "POS_MEMBER_QUERY", "POS_MEMBER_RECHARGE", "POS_MEMBER_ADD", "POS_FLOW_QUERY",
            "BACK_DISH", "BACK_TABLE", "BACK_MEMBER", "BACK_MEMBER_RULES", "BACK_STOCK", "BACK_REPORT",
            "BACK_REPORT_EXPORT", "BACK_ROLE", "BACK_PRINT", "BACK_KITCHEN", "BACK_SETTING_DEVICE", "BACK_SETTING_PAY",
            "BACK_SETTING_BACKUP", "BACK_SETTING_MODE", "BACK_SETTING_CHANNEL",
        };

        /// <summary>内置角色：店长（全部权限）、收银、服务员。</summary>
        public static readonly IList<string> BuiltInRoles = new List<string> { "admin", "cashier", "waiter" };
    }
}
