/*
 * JSON shapes for transparency-log checks. An inclusion proof lists sibling hashes with their
 * side, leading from a leaf hash to a root; the log info pairs a checkpoint of tree size and root
 * with its signature. The checkpoint is signed as compact JSON, e.g. Size 3 and Root "ab" give
 * {"size":3,"root":"ab"}.
 */
using System.Text.Json.Serialization;

namespace Ixnovan.License;

/// <summary>透明性日志的包含证明（小写 hex）。</summary>
public sealed class TlogProof
{
    [JsonPropertyName("leaf")] public string? Leaf { get; set; }
    [JsonPropertyName("root")] public string? Root { get; set; }
    [JsonPropertyName("proof")] public List<TlogStep>? Proof { get; set; }
}

/// <summary>证明的一步：兄弟结点在 left 或 right。</summary>
public sealed class TlogStep
{
    [JsonPropertyName("side")] public string Side { get; set; } = "";
    [JsonPropertyName("hash")] public string Hash { get; set; } = "";
}

/// <summary>签名的树头；字段名与顺序即签名原文。</summary>
public sealed class TlogCheckpoint
{
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("root")] public string? Root { get; set; }
}

/// <summary>GET /api/tlog 的应答：checkpoint 与其签名（Base64 DER）。</summary>
public sealed class TlogInfo
{
    [JsonPropertyName("checkpoint")] public TlogCheckpoint? Checkpoint { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
}
