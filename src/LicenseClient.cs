/*
 * Checks ECDSA-signed licenses offline and fetches them from the license server. It also keeps the
 * accepted license in an ILicenseStore. Verify signs over a canonical JSON body and then checks
 * the expiry, clock and device rules. The async methods POST JSON through RequestAsync, which
 * turns transport failures into LicenseException "ENETWORK" and non-JSON bodies into
 * "bad-response". CheckAsync prefers a valid local license, falls back to server recovery and
 * writes recovered valid licenses back. The static Merkle helpers rebuild transparency-log roots
 * from an inclusion proof.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixnovan.License;

/// <summary>
/// .NET (C#) 许可验证 SDK —— 与服务端 / JS SDK(@ixnovan/license) 保持同一套协议。
/// 数据契约（驼峰 JSON、规范化签名原文）与其他语言版一致。
/// </summary>
public sealed class LicenseClient : IDisposable
{
    /// <summary>
    /// Sent in the default User-Agent as ixnovan-license-dotnet/&lt;version&gt;.
    /// </summary>
    public const string SdkVersion = "1.1.0";
    private static readonly JsonSerializerOptions CanonJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly HttpClient _http;
    private readonly ILicenseStore _store;

    public LicenseClientOptions Options { get; }
    public int ProductId => Options.ProductId;
    public long ClockSkewMs => Options.ClockSkewMs;

    public LicenseClient(LicenseClientOptions options)
    {
        if (options.ProductId <= 0) throw new ArgumentException("缺少 ProductId", nameof(options));
        Options = options;
        // An explicit Store wins over LicensePath, which wins over the per-product default file.
        _store = options.Store
            ?? new FileLicenseStore(options.LicensePath ?? DefaultPath(options.ProductId));
        _http = new HttpClient
        {
            BaseAddress = new Uri(options.ApiBase.TrimEnd('/') + "/"),
            Timeout = options.Timeout,
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(options.UserAgent
            ?? $"ixnovan-license-dotnet/{SdkVersion}");
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    private static string DefaultPath(int productId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixnovan", $"{productId}.json");

    /// <summary>
    /// A configured DeviceId overrides the computed device code for every request, for BuyUrl and
    /// for the device check in Verify.
    /// </summary>
    public string DeviceIdValue() => Options.DeviceId ?? DeviceCode.Get();

    public string BuyUrl(string? tier = null)
    {
        // Gives, for example, ApiBase + "/p/{id}?dev=<escaped id>&tier=pro" when tier is "pro".
        // The tier parameter is left off when tier is null or empty.
        var url = $"{Options.ApiBase.TrimEnd('/')}/p/{ProductId}";
        var query = "?dev=" + Uri.EscapeDataString(DeviceIdValue());
        if (!string.IsNullOrEmpty(tier)) query += "&tier=" + Uri.EscapeDataString(tier);
        return url + query;
    }

    // ---- 规范化（签名原文）----

    public static string Canonicalize(License license)
    {
        // Only these six fields are signed, in the order Canonical declares them, so the other
        // License members can change without breaking the signature.
        var canonical = new Canonical
        {
            LicenseId = license.LicenseId, Product = license.Product,
            DeviceFingerprint = license.DeviceFingerprint, Tier = license.Tier,
            IssuedAt = license.IssuedAt, ExpiresAt = license.ExpiresAt,
        };
        return UnescapeNonAsciiEscapes(JsonSerializer.Serialize(canonical, CanonJson));
    }

    /// <summary>把规范化体里的 \uXXXX 转义（码点 ≥ 32）反转义回原字符；成对代理合并为一个字符，
    /// 落单的代理保持转义原样。</summary>
    private static string UnescapeNonAsciiEscapes(string json)
    {
        var sb = new StringBuilder(json.Length);
        for (var i = 0; i < json.Length; i++)
        {
            if (json[i] == '\\' && i + 5 < json.Length && json[i + 1] == 'u'
                && int.TryParse(json.Substring(i + 2, 4), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var cp) && cp >= 32)
            {
                // A high surrogate followed by a second escape holding a low surrogate spans 12
                // characters. i += 11 plus the loop increment skips all of them.
                if (char.IsHighSurrogate((char)cp) && i + 11 < json.Length && json[i + 6] == '\\' && json[i + 7] == 'u'
                    && int.TryParse(json.Substring(i + 8, 4), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out var lo) && char.IsLowSurrogate((char)lo))
                {
                    sb.Append(char.ConvertFromUtf32(char.ConvertToUtf32((char)cp, (char)lo)));
                    i += 11;
                    continue;
                }
                if (!char.IsSurrogate((char)cp)) { sb.Append((char)cp); i += 5; continue; }
            }
            // Any other escape (\\, \") is copied whole, so its second char never starts a \u.
            if (json[i] == '\\' && i + 1 < json.Length) sb.Append(json[i++]);
            sb.Append(json[i]);
        }
        return sb.ToString();
    }

    /// <summary>透明性日志 Merkle 结点哈希：
    /// 叶 = SHA256(0x00 ‖ canonicalize)，内部结点 = SHA256(0x01 ‖ left ‖ right)；小写 hex。</summary>
    public static string LeafHash(License license) =>
        Convert.ToHexString(SHA256.HashData(new byte[] { 0x00 }
            .Concat(Encoding.UTF8.GetBytes(Canonicalize(license))).ToArray())).ToLowerInvariant();

    /// <summary>
    /// Each hex string is decoded to raw bytes before hashing, so the 0x01 prefix and the two
    /// 32-byte children are hashed as 65 bytes.
    /// </summary>
    public static string NodeHash(string leftHex, string rightHex) =>
        Convert.ToHexString(SHA256.HashData(new byte[] { 0x01 }
            .Concat(Convert.FromHexString(leftHex)).Concat(Convert.FromHexString(rightHex)).ToArray()))
            .ToLowerInvariant();

    public static bool VerifyInclusion(TlogProof proof)
    {
        // Only the path from Leaf up to Root is checked here. Tying Leaf to a particular license
        // is left to the caller, for example by comparing it with LeafHash.
        if (proof == null || string.IsNullOrEmpty(proof.Leaf)) return false;
        string running = proof.Leaf;
        foreach (var step in proof.Proof ?? new())
            running = step.Side == "left" ? NodeHash(step.Hash, running) : NodeHash(running, step.Hash);
        // This is an ordinal string comparison, so Root must be the same lowercase hex that
        // NodeHash produces.
        return running == proof.Root;
    }

    /// <summary>校验服务端签发的 checkpoint 签名（Base64 编码的 DER 签名）。</summary>
    public static bool VerifyCheckpoint(TlogCheckpoint? checkpoint, string? signature, string? publicKeyPem)
    {
        if (checkpoint == null || string.IsNullOrEmpty(signature) || string.IsNullOrEmpty(publicKeyPem)) return false;
        try
        {
            // Uses the default serializer options, not CanonJson, so property names and escaping
            // follow TlogCheckpoint's own declarations.
            var canonical = JsonSerializer.Serialize(checkpoint);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // A bad PEM, bad Base64 or an unsupported key all throw and end in false.
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }

    // ---- 本地凭证 ----

    public License? Load() => _store.Get();
    /// <summary>
    /// Whatever the store does with failures applies here too; the file store silently ignores
    /// write errors.
    /// </summary>
    public void Save(License license) => _store.Set(license);
    public void Clear() => _store.Clear();

    // ---- 验证 ----

    public LicenseResult Verify(License license, long? nowMs = null, string? deviceId = null, bool checkDevice = true)
    {
        // The checks run in a fixed order: input shape, then signature, expiry, issue time and
        // device. The first failure decides the reason.
        if (license == null) return LicenseResult.Fail("bad-license");
        if (string.IsNullOrWhiteSpace(Options.PublicKey)) return LicenseResult.Fail("no-public-key", license);
        if (string.IsNullOrEmpty(license.Signature)) return LicenseResult.Fail("bad-license", license);

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(Options.PublicKey);
            var ok = ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(Canonicalize(license)),
                Convert.FromBase64String(license.Signature!),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);   // 与 Node/Go/Python/Java 一致：DER
            if (!ok) return LicenseResult.Fail("bad-signature", license);
        }
        catch
        {
            // A malformed PEM or undecodable Base64 signature lands here as "bad-license", kept
            // apart from a well-formed signature that does not match ("bad-signature").
            return LicenseResult.Fail("bad-license", license);
        }

        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A null ExpiresAt never expires. With exp = 1000 and skew = 300, the license is still
        // accepted at now = 1300 and fails at 1301.
        if (license.ExpiresAt is long exp && now > exp + ClockSkewMs)
            return LicenseResult.Fail("expired", license);
        // Rejects licenses issued more than the skew into the future, which points to a wrong
        // local clock.
        if (license.IssuedAt > now + ClockSkewMs)
            return LicenseResult.Fail("clock", license);
        // Licenses with no fingerprint are valid on any device.
        if (checkDevice && !string.IsNullOrEmpty(license.DeviceFingerprint))
        {
            if (license.DeviceFingerprint != (deviceId ?? DeviceIdValue()))
                return LicenseResult.Fail("device-mismatch", license);
        }

        return new LicenseResult
        {
            Valid = true, Ok = true, State = "licensed", Reason = null, Message = "已授权",
            License = license,
        };
    }

    // ---- 在线校验（找回）----

    public async Task<LicenseResult> CheckAsync(bool offlineOnly = false, long? nowMs = null, License? license = null, CancellationToken ct = default)
    {
        var local = license ?? Load();
        // A stored license goes through the same rules, so a copied or expired file yields an
        // invalid result here rather than being trusted.
        var localResult = local != null ? Verify(local, nowMs) : null;

        if (localResult != null && localResult.Valid) return localResult;   // 优先本地有效结论
        if (offlineOnly) return localResult ?? LicenseResult.Fail("no-license");

        try
        {
            var found = await FindLicenseAsync(ct).ConfigureAwait(false);
            if (found.Ok && found.License != null)
            {
                var r = Verify(found.License, nowMs);
                // Only a license that passes Verify is written back. An invalid one is returned
                // but not stored.
                if (r.Valid) Save(found.License);   // 找回成功 → 自愈：写回本地，下次离线可用
                return r;
            }
            if (found.State == "expired")
            {
                // 本地读到了过期凭证（本地结论 expired）就返回它；否则构造 expired 结果
                return localResult != null && localResult.State == "expired"
                    ? localResult
                    : LicenseResult.Fail("expired", local);
            }
            // When the server reports neither a license nor expiry, the local result is returned
            // even if invalid (for example "device-mismatch"), so its specific reason is kept.
            return localResult ?? LicenseResult.Fail("no-license", local);
        }
        catch (LicenseException ex) when (ex.Code == "ENETWORK")
        {
            // When offline, a locally known expiry is more informative than a generic network
            // failure.
            if (localResult != null && localResult.State == "expired") return localResult;
            return LicenseResult.Fail("network", local, ex.Message);
        }
        catch (LicenseException ex)
        {
            return localResult ?? LicenseResult.Fail("bad-response", local, ex.Message);
        }
    }

    public async Task<FindResult> FindLicenseAsync(CancellationToken ct = default)
    {
        var resp = await PostAsync("/api/find-license", new { deviceId = DeviceIdValue(), productId = ProductId }, ct)
            .ConfigureAwait(false);
        if (resp == null) throw new LicenseException("bad-response");
        var r = resp.Value;

        // An expired flag is checked before the license object, so "expired" wins even if a
        // license is also present.
        if (Bool(r, "ok") && Bool(r, "expired"))
            return new FindResult { Ok = false, State = "expired", ExpiresAt = Long(r, "expiresAt"), Raw = r };
        if (Bool(r, "ok") && r.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object)
        {
            var license = JsonSerializer.Deserialize<License>(lic);
            return new FindResult { Ok = true, State = "licensed", License = license,
                ExpiresAt = license.ExpiresAt ?? Long(r, "expiresAt"), Raw = r };
        }
        // ok plus expiresAt but no license object means the server knows of a license it did not
        // send, reported as "licensed-no-file" with its tier.
        if (Bool(r, "ok") && r.TryGetProperty("expiresAt", out _))
            return new FindResult { Ok = false, State = "licensed-no-file", ExpiresAt = Long(r, "expiresAt"), Tier = Str(r, "tier"), Raw = r };
        return new FindResult { Ok = false, State = "missing", Raw = r };
    }

    // ---- 兑换码 ----

    public async Task<LicenseResult> ActivateAsync(string code, CancellationToken ct = default)
    {
        // A null code is treated as empty. Blank input fails locally without any request.
        var c = (code ?? "").Trim();
        if (c.Length == 0) return LicenseResult.Fail("invalid-code");
        var dev = DeviceIdValue();
        var resp = await PostAsync("/api/activate", new { code = c, deviceId = dev, currentDeviceId = dev }, ct)
            .ConfigureAwait(false);
        if (resp == null) return LicenseResult.Fail("bad-response");
        var r = resp.Value;
        // Either "success" or "ok" set to JSON true counts as accepted. The message is taken from
        // "message", "error" or "err", in that order.
        if (!Bool(r, "success") && !Bool(r, "ok"))
        {
            var fail = LicenseResult.Fail("invalid-code", null, Str(r, "message") ?? Str(r, "error") ?? Str(r, "err"));
            fail.Raw = r;
            return fail;
        }

        if (r.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object)
        {
            var license = JsonSerializer.Deserialize<License>(lic);
            // The license is stored before Verify, so it is kept even when verification reports it
            // invalid.
            Save(license);
            var res = Verify(license);
            res.Raw = r;
            return res;
        }
        // 响应里没有签名凭证 → 走找回流程取回凭证并验签，结论以验签结果为准
        var recovered = await CheckAsync(ct: ct).ConfigureAwait(false);
        recovered.Raw = r;
        return recovered;
    }

    public async Task<TrialResult> TrialAsync(CancellationToken ct = default)
    {
        var resp = await PostAsync("/api/trial", new { deviceId = DeviceIdValue(), productId = ProductId }, ct)
            .ConfigureAwait(false);
        if (resp == null) return new TrialResult { Ok = false, State = "error", Raw = null };
        var r = resp.Value;
        if (!Bool(r, "ok")) return new TrialResult { Ok = false, State = "error", Raw = r };
        // A missing or negative remainingMs becomes 0, which reports "expired".
        var remainMs = Math.Max(0, Long(r, "remainingMs") ?? 0);
        return new TrialResult
        {
            Ok = true, State = remainMs > 0 ? "trial" : "expired",
            RemainingMs = remainMs, TrialEnd = Long(r, "trialEnd"), Raw = r,
        };
    }

    public async Task<OrderResult> CreateOrderAsync(string? tier = "standard", CancellationToken ct = default)
    {
        var resp = await PostAsync("/api/order",
            new { productId = ProductId, deviceId = DeviceIdValue(), tier }, ct).ConfigureAwait(false);
        if (resp == null) return new OrderResult { Ok = false, Error = "服务器没有返回内容", Raw = null };
        var r = resp.Value;
        if (!Bool(r, "ok") || Str(r, "orderId") == null)
            return new OrderResult { Ok = false, Error = Str(r, "error") ?? Str(r, "message") ?? "下单失败", Raw = r };
        decimal? amount = null;
        // Amount is set only for a JSON number that fits a decimal. A quoted amount stays null.
        if (r.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetDecimal(out var dv))
            amount = dv;
        return new OrderResult { Ok = true, OrderId = Str(r, "orderId"), Amount = amount,
            Tier = tier, BuyUrl = BuyUrl(tier), Raw = r };
    }

    /// <summary>等待 = 轮询 claim：未付款返回 waiting 则每 pollMs 再问一次直到 timeout；
    /// onWaiting 在每次 waiting 处收到本次响应，便于 UI 刷新；
    /// 付款确认后保存凭证并返回验证结果。</summary>
    public async Task<LicenseResult> ClaimAsync(string orderId, int pollMs = 8000, TimeSpan? timeout = null, Action<JsonElement>? onWaiting = null, CancellationToken ct = default)
    {
        // The deadline is fixed once before polling. The default is 30 minutes, which allows about
        // 225 polls at 8000 ms.
        var deadline = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)(timeout ?? TimeSpan.FromMinutes(30)).TotalMilliseconds;
        while (true)
        {
            var r = await PostAsync("/api/claim", new { orderId }, ct).ConfigureAwait(false);
            if (r == null) return LicenseResult.Fail("bad-response");
            var d = r.Value;
            if (Bool(d, "ok") && d.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object)
            {
                var license = JsonSerializer.Deserialize<License>(lic);
                Save(license);
                var res = Verify(license);
                // Ok is forced true because payment succeeded, while Valid still reflects Verify.
                res.Ok = true; res.Raw = d;
                return res;
            }
            // Anything other than an explicit failure is treated as still waiting, including ok
            // without a license object.
            if (!Bool(d, "ok") && !Bool(d, "waiting"))
            {
                var err = LicenseResult.Fail("not-paid");
                err.State = "error";
                err.Message = Str(d, "error") ?? Str(d, "message") ?? "领取失败";
                err.Raw = d;
                return err;   // 服务端明确失败 → 不再等
            }
            onWaiting?.Invoke(d);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Stops before sleeping if the next poll would land past the deadline, so the wait
            // never overshoots by a full interval.
            if (now + pollMs > deadline)
            {
                var timeoutResult = LicenseResult.Fail("not-paid");
                timeoutResult.State = "timeout";
                timeoutResult.Message = "等待超时，请稍后用「找回许可」再查一次";
                timeoutResult.Raw = r;
                return timeoutResult;
            }
            // Cancelling ct here throws out of Task.Delay instead of returning a result.
            await Task.Delay(pollMs, ct).ConfigureAwait(false);
        }
    }

    // ---- 透明性日志 ----

    public async Task<TlogInfo?> TlogInfoAsync(CancellationToken ct = default)
    {
        var resp = await RequestAsync("GET", "/api/tlog", null, ct).ConfigureAwait(false);
        return resp.HasValue ? JsonSerializer.Deserialize<TlogInfo>(resp.Value) : null;
    }

    public async Task<TlogProof?> TlogProofAsync(string licenseId, CancellationToken ct = default)
    {
        var resp = await RequestAsync("POST", "/api/tlog/proof", new { licenseId }, ct).ConfigureAwait(false);
        return resp.HasValue ? JsonSerializer.Deserialize<TlogProof>(resp.Value) : null;
    }

    public Task<JsonElement?> CheckTransparencyAsync(License license, CancellationToken ct = default)
        => RequestAsync("POST", "/api/tlog/check", new { license }, ct);

    // ---- HTTP ----

    private Task<JsonElement?> PostAsync(string path, object? body, CancellationToken ct)
        => RequestAsync("POST", path, body, ct);

    private async Task<JsonElement?> RequestAsync(string method, string path, object? body, CancellationToken ct)
    {
        try
        {
            // The leading slash is dropped so that the path stays relative to BaseAddress.
            using var msg = new HttpRequestMessage(new HttpMethod(method), path.TrimStart('/'));
            if (body != null)
                msg.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(msg, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The body is parsed as JSON whatever the HTTP status, so server error replies in JSON
            // reach the callers' ok checks. Clone keeps the element valid after the JsonDocument
            // is disposed.
            try { using var doc = JsonDocument.Parse(text); return doc.RootElement.Clone(); }
            catch (JsonException) { throw new LicenseException("bad-response", $"HTTP {(int)resp.StatusCode}"); }
        }
        catch (LicenseException) { throw; }
        catch (Exception e) { throw new LicenseException("ENETWORK", e.Message); }
    }

    /// <summary>
    /// Only a JSON true counts. The string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Returns null for non-numbers and for fractional or out-of-range values that do not fit in
    /// Int64.
    /// </summary>
    private static long? Long(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : null;
    /// <summary>
    /// Only JSON strings are read. A number or object under the same name gives null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    public void Dispose() => _http.Dispose();

    /// <summary>验签规范化体（licenseId/product/deviceFingerprint/tier/issuedAt/expiresAt）。</summary>
    private sealed class Canonical
    {
        /// <summary>
        /// Property order here is the order in the signed body. Null values are written as null
        /// with default options, so a missing expiresAt still appears as "expiresAt":null.
        /// </summary>
        [JsonPropertyName("licenseId")] public string? LicenseId { get; set; }
        [JsonPropertyName("product")] public string? Product { get; set; }
        [JsonPropertyName("deviceFingerprint")] public string? DeviceFingerprint { get; set; }
        [JsonPropertyName("tier")] public string? Tier { get; set; }
        [JsonPropertyName("issuedAt")] public long? IssuedAt { get; set; }
        [JsonPropertyName("expiresAt")] public long? ExpiresAt { get; set; }
    }
}
