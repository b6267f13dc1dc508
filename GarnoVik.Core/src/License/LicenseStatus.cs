namespace GarnoVik.Core.License;

/// <summary>License 授权状态枚举。</summary>
public enum LicenseStatus
{
    /// <summary>试用中。</summary>
    TRIAL,
    /// <summary>试用已过期。</summary>
    TRIAL_EXPIRED,
    /// <summary>授权生效中。</summary>
    LICENSED,
    /// <summary>授权已过期。</summary>
    LICENSED_EXPIRED,
    /// <summary>授权已被吊销。</summary>
    REVOKED
}
