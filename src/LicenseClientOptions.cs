/*
 * Settings for LicenseClient, plus an exception type that carries a short error code. Only ApiBase
 * must be set; clock skew defaults to 300,000 and the timeout to 15 seconds, while public key,
 * device id, path and store may stay null. A LicenseException built from a code alone uses that
 * code as its message too.
 */
namespace Ixnovan.License;

/// <summary>LicenseClient 的配置。</summary>
public sealed class LicenseClientOptions
{
    public int ProductId { get; set; }
    /// <summary>许可服务器地址，由调用方指定。</summary>
    public required string ApiBase { get; set; }
    /// <summary>验签公钥（PEM）。</summary>
    public string? PublicKey { get; set; }
    public long ClockSkewMs { get; set; } = 300_000;
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);
    public string? UserAgent { get; set; }
    public string? DeviceId { get; set; }
    public string? LicensePath { get; set; }
    public ILicenseStore? Store { get; set; }
}

/// <summary>网络或响应错误，Code 如 ENETWORK、bad-response。</summary>
public sealed class LicenseException : Exception
{
    public string Code { get; }

    public LicenseException(string code) : this(code, code) { }
    public LicenseException(string code, string message) : base(message) => Code = code;
}
