/*
 * JSON-bound data types for the licence client: the signed licence as the server sends it, and
 * result objects for checks, finds, trials and orders, each keeping the raw JSON element beside
 * the parsed fields. LicenseResult.Fail turns a reason code into a refusal with a state and a
 * default message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixnovan.License;

/// <summary>服务端签发的许可凭证（Signature 为 Base64 DER）。</summary>
public sealed class License
{
    [JsonPropertyName("licenseId")] public string? LicenseId { get; set; }
    [JsonPropertyName("product")] public string? Product { get; set; }
    [JsonPropertyName("deviceFingerprint")] public string? DeviceFingerprint { get; set; }
    [JsonPropertyName("tier")] public string? Tier { get; set; }
    [JsonPropertyName("issuedAt")] public long IssuedAt { get; set; }
    /// <summary>null 表示永不过期。</summary>
    [JsonPropertyName("expiresAt")] public long? ExpiresAt { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
}

/// <summary>验证、找回、兑换、领取的结论。</summary>
public sealed class LicenseResult
{
    public bool Valid { get; set; }
    public bool Ok { get; set; }
    /// <summary>
    /// The default state 'unlicensed' means a result built without Fail, with Valid still false,
    /// already reads as refused.
    /// </summary>
    public string State { get; set; } = "unlicensed";
    public string? Reason { get; set; }
    public string? Message { get; set; }
    public License? License { get; set; }
    public JsonElement? Raw { get; set; }

    /// <summary>
    /// Only the reason 'expired' gives the state 'expired'; any other reason, including one missing
    /// from the table, gives 'unlicensed'. An explicit message overrides the table, so
    /// Fail("invalid-code", null, "used") keeps "used", while an unlisted reason with no message
    /// falls to the generic default. Valid and Ok stay false.
    /// </summary>
    public static LicenseResult Fail(string reason, License? license = null, string? message = null) => new()
    {
        State = reason == "expired" ? "expired" : "unlicensed",
        Reason = reason,
        License = license,
        Message = message ?? reason switch
        {
            "bad-license" => "许可凭证无效",
            "no-public-key" => "未配置公钥",
            "bad-signature" => "签名校验失败",
            "expired" => "许可已过期",
            "clock" => "本机时间不正确",
            "device-mismatch" => "许可不属于本设备",
            "no-license" => "未找到许可",
            "network" => "网络错误",
            "bad-response" => "服务器响应无效",
            "invalid-code" => "兑换码无效",
            "not-paid" => "订单未付款",
            _ => "未授权",
        },
    };
}

/// <summary>find-license 的结果。</summary>
public sealed class FindResult
{
    public bool Ok { get; set; }
    public string State { get; set; } = "";
    public License? License { get; set; }
    public long? ExpiresAt { get; set; }
    public string? Tier { get; set; }
    public JsonElement? Raw { get; set; }
}

/// <summary>试用的结果。</summary>
public sealed class TrialResult
{
    public bool Ok { get; set; }
    public string State { get; set; } = "";
    public long RemainingMs { get; set; }
    public long? TrialEnd { get; set; }
    public JsonElement? Raw { get; set; }
}

/// <summary>下单的结果。</summary>
public sealed class OrderResult
{
    public bool Ok { get; set; }
    public string? OrderId { get; set; }
    /// <summary>
    /// decimal keeps a price such as 9.9 exact, as the order test expects 9.9m.
    /// </summary>
    public decimal? Amount { get; set; }
    public string? Tier { get; set; }
    public string? BuyUrl { get; set; }
    public string? Error { get; set; }
    public JsonElement? Raw { get; set; }
}
