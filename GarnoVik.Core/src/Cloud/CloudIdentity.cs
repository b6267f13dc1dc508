/*
 * Immutable holder for six identity strings describing a customer, store and machine; the
 * constructor turns every null argument into an empty string, so readers of these fields never see
 * null.
 */
namespace GarnoVik.Core.Cloud
{
    /// <summary>云身份：客户编号、门店名、电话、版本、系统与磁盘标识。</summary>
    public sealed class CloudIdentity
    {
        public readonly string CustomerId;
        public readonly string StoreName;
        public readonly string Phone;
        public readonly string Version;
        public readonly string Os;
        public readonly string DiskId;

        public CloudIdentity(string customerId, string storeName, string phone,
                              string version, string os, string diskId)
        {
            CustomerId = customerId ?? "";
            StoreName = storeName ?? "";
            Phone = phone ?? "";
            Version = version ?? "";
            Os = os ?? "";
            DiskId = diskId ?? "";
        }
    }
}
