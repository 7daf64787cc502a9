/*
 * xUnit tests for LicenseClient, run against TestServer instances that serve canned JSON on
 * loopback, or against NoServer where nothing listens. The Client helper fixes product 7, device
 * "dev 1" and an in-memory store unless a test overrides them. Each server's Received list holds
 * the exact request bodies, so an empty list proves the client asked nothing.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Ixnovan.License;

namespace LicenseTests;

public class LicenseClientTests
{
    // Only a public key that no licence signature here matches.
    private static readonly string PublicKey = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// FreePort stops its probe before returning, so requests to this address find no listener.
    /// </summary>
    private static readonly string NoServer = $"http://127.0.0.1:{TestServer.FreePort()}";
    /// <summary>
    /// The claim answer that keeps ClaimAsync polling.
    /// </summary>
    private const string Waiting = """{"ok":false,"waiting":true}""";

    private static License Sample() => new()
    {
        LicenseId = "L1", Product = "7", DeviceFingerprint = "other", Tier = "pro",
        IssuedAt = 1000, ExpiresAt = 2000, Signature = "c2ln",
    };

    /// <summary>
    /// deviceId defaults to "dev 1", whose space shows the URL escaping as dev%201; passing null
    /// makes the client fall back to DeviceCode.
    /// </summary>
    private static LicenseClient Client(string apiBase, string? publicKey = null, ILicenseStore? store = null,
        string? deviceId = "dev 1") => new(new LicenseClientOptions
    {
        ProductId = 7, ApiBase = apiBase, PublicKey = publicKey, DeviceId = deviceId,
        Store = store ?? new MemoryLicenseStore(),
    });

    [Fact]
    public void SaveLoadClear_KeepTheLicenseInItsFile()
    {
        // The directory is never created here, so Save must create it; finally removes it with its
        // contents.
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "7.json");
        try
        {
            using var client = new LicenseClient(new LicenseClientOptions { ProductId = 7, ApiBase = NoServer, LicensePath = path });
            client.Save(Sample());
            // The file holds indented JSON with the wire names, hence the space after the colon.
            Assert.Contains("\"deviceFingerprint\": \"other\"", File.ReadAllText(path));
            // License has no value equality, so both sides are compared as serialised text.
            Assert.Equal(JsonSerializer.Serialize(Sample()), JsonSerializer.Serialize(client.Load()));
            File.WriteAllText(path, "{broken");
            Assert.Null(client.Load());
            client.Clear();
            Assert.Null(client.Load());

            var store = new MemoryLicenseStore();
            using var stored = new LicenseClient(new LicenseClientOptions { ProductId = 7, ApiBase = NoServer, LicensePath = path, Store = store });
            stored.Save(Sample());
            // Clear removed the file above, so its absence shows that with a Store set the licence
            // goes to the store and LicensePath is not written.
            Assert.False(File.Exists(path));
            Assert.NotNull(store.Get());
        }
        finally { Directory.Delete(dir, true); }
    }

    // The licence is expired and for another device: the signature is still what fails it.
    [Theory]
    [InlineData(false, "MAYCAQECAQE=", "no-public-key")]
    [InlineData(true, null, "bad-license")]
    [InlineData(true, "not base64!", "bad-license")]
    [InlineData(true, "MAYCAQECAQE=", "bad-signature")]   // DER SEQUENCE { INTEGER 1, INTEGER 1 }
    public void Verify_RefusesWhatTheSignatureDoesNotBear(bool withKey, string? signature, string reason)
    {
        using var client = Client(NoServer, withKey ? PublicKey : null);
        var license = Sample();
        license.Signature = signature;
        // Without a key the reason is no-public-key even for a well-formed signature; with a key,
        // a missing or non-Base64 signature is bad-license and a decodable but wrong one is
        // bad-signature.
        var r = client.Verify(license);
        Assert.Equal((false, "unlicensed", reason), (r.Valid, r.State, r.Reason));
    }

    [Fact]
    public async Task CheckOfflineOnly_WithNothingStored_AsksNoServer()
    {
        using var server = new TestServer();
        using var client = Client(server.Url);
        // With an empty store, offlineOnly answers no-license at once, and the empty Received list
        // proves no request went out.
        Assert.Equal("no-license", (await client.CheckAsync(offlineOnly: true)).Reason);
        Assert.Empty(server.Received);
    }

    [Theory]
    [InlineData("""{"ok":true,"expired":true,"expiresAt":5}""", "expired", "expired")]
    [InlineData("""{"ok":true,"expiresAt":5,"tier":"pro"}""", "unlicensed", "no-license")]
    [InlineData("""{"ok":false}""", "unlicensed", "no-license")]
    [InlineData("""{"ok":true,"license":{"licenseId":"L1","issuedAt":1}}""", "unlicensed", "bad-license")]
    [InlineData("oops", "unlicensed", "bad-response")]
    [InlineData(null, "unlicensed", "network")]
    public async Task Check_ReadsTheServersAnswer(string? answer, string state, string reason)
    {
        using var server = new TestServer(("/api/find-license", answer ?? ""));
        if (answer == null) server.Dispose();   // nothing listens: the network case
        var store = new MemoryLicenseStore();
        using var client = Client(server.Url, PublicKey, store);
        // Rows: an expired flag gives expired; ok without a licence object gives no-license even
        // with a tier; a licence without a signature gives bad-license; non-JSON gives
        // bad-response; no listener gives network.
        var r = await client.CheckAsync();
        Assert.Equal((state, reason), (r.State, r.Reason));
        // No row saves a licence, not even the expired one.
        Assert.Null(store.Get());
        // The body is compact JSON with deviceId before productId; the network row has no server
        // to record it.
        if (answer != null) Assert.Equal("""{"deviceId":"dev 1","productId":7}""", server.Received.Single().Body);
    }

    [Fact]
    public async Task Activate_SendsTheTrimmedCode_AndReadsARefusal()
    {
        using var server = new TestServer(("/api/activate", """{"ok":false,"message":"used"}"""));
        using var client = Client(server.Url);
        // A blank code is refused locally as invalid-code, without any request.
        Assert.Equal("invalid-code", (await client.ActivateAsync("  ")).Reason);
        Assert.Empty(server.Received);
        var r = await client.ActivateAsync(" ABC ");
        Assert.Equal(("invalid-code", "used"), (r.Reason, r.Message));
        // The code goes out trimmed to ABC, and the device id appears twice, as deviceId and
        // currentDeviceId.
        Assert.Equal("""{"code":"ABC","deviceId":"dev 1","currentDeviceId":"dev 1"}""", server.Received.Single().Body);
    }

    [Theory]
    [InlineData("""{"ok":true,"remainingMs":5000,"trialEnd":9}""", "trial", 5000)]
    [InlineData("""{"ok":true}""", "expired", 0)]
    [InlineData("""{"ok":true,"remainingMs":-3}""", "expired", 0)]
    [InlineData("""{"ok":false}""", "error", 0)]
    public async Task Trial_ReadsTheRemainingTime(string answer, string state, long remainingMs)
    {
        using var server = new TestServer(("/api/trial", answer));
        using var client = Client(server.Url);
        // remainingMs with ok gives trial; a missing or negative remainingMs gives expired with 0,
        // e.g. -3 becomes 0; ok false gives error.
        var r = await client.TrialAsync();
        Assert.Equal((state, remainingMs), (r.State, r.RemainingMs));
    }

    [Fact]
    public async Task Order_CarriesIdAmountAndBuyUrl_OrTheServersError()
    {
        using var server = new TestServer(("/api/order", """{"ok":true,"orderId":"o1","amount":9.9}"""),
            ("/api/order", """{"ok":false,"error":"sold out"}"""));
        using var client = Client(server.Url);
        // Url already ends in "/", so the link is that base plus p/7 with dev escaped; an empty
        // tier adds no tier parameter.
        Assert.Equal(server.Url + "p/7?dev=dev%201", client.BuyUrl(""));
        var order = await client.CreateOrderAsync("pro");
        Assert.Equal(("o1", 9.9m, server.Url + "p/7?dev=dev%201&tier=pro"), (order.OrderId, order.Amount, order.BuyUrl));
        // The second call takes the second queued answer, whose error text comes back as Error
        // with Ok false.
        var failed = await client.CreateOrderAsync();
        Assert.Equal((false, "sold out"), (failed.Ok, failed.Error));
    }

    [Fact]
    public async Task Claim_PollsWhileWaiting_UntilAnErrorOrTheTimeout()
    {
        using var server = new TestServer(("/api/claim", Waiting), ("/api/claim", Waiting),
            ("/api/claim", """{"ok":false,"error":"gone"}"""));
        using var client = Client(server.Url);
        var waits = 0;
        var r = await client.ClaimAsync("o1", pollMs: 1, onWaiting: _ => waits++);
        // Two waiting answers give two onWaiting calls; the third request gets the error, which
        // ends polling with state error and the error text as Message, three requests in all.
        Assert.Equal(("error", "gone", 2, 3), (r.State, r.Message, waits, server.Received.Count));

        using var waiting = new TestServer(("/api/claim", Waiting));
        using var patient = Client(waiting.Url);
        // Even a zero timeout sends one request before reporting timeout.
        Assert.Equal("timeout", (await patient.ClaimAsync("o1", timeout: TimeSpan.Zero)).State);
        Assert.Single(waiting.Received);
    }

    [Fact]
    public void Canonicalize_KeepsOrderNullsAndText()
    {
        var license = new License { LicenseId = """a\u0041""", Product = "产品😀\"", IssuedAt = 1, Signature = "x" };
        Assert.Equal("""{"licenseId":"a\\u0041","product":"产品😀\"","deviceFingerprint":null,"tier":null,"issuedAt":1,"expiresAt":null}""",
            LicenseClient.Canonicalize(license));
    }

    [Fact]
    public void VerifyInclusion_WalksTheProofToTheRoot()
    {
        var a = LicenseClient.LeafHash(Sample());
        var b = LicenseClient.LeafHash(new License { LicenseId = "L2" });
        var c = LicenseClient.LeafHash(new License { LicenseId = "L3" });
        var root = LicenseClient.NodeHash(LicenseClient.NodeHash(a, b), c);
        TlogProof Proof(string stepSide, string proofRoot) => new()
        {
            Leaf = b, Root = proofRoot,
            Proof = [new TlogStep { Side = stepSide, Hash = a }, new TlogStep { Side = "right", Hash = c }],
        };
        // The tree is root = H(H(a,b), c): for leaf b, a on the left gives H(a,b), then c on the
        // right gives the root.
        Assert.True(LicenseClient.VerifyInclusion(Proof("left", root)));
        // Marking a as a right sibling hashes H(b,a), which misses the root.
        Assert.False(LicenseClient.VerifyInclusion(Proof("right", root)));
        Assert.False(LicenseClient.VerifyInclusion(Proof("left", c)));
        // With Proof null the leaf must equal the root itself, as in a one-leaf tree.
        Assert.True(LicenseClient.VerifyInclusion(new TlogProof { Leaf = a, Root = a }));
    }

    [Fact]
    public void VerifyCheckpoint_ChecksTheSignedTreeHead()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        // Signs the exact compact bytes of the checkpoint with ECDSA P-256, SHA-256 and a DER
        // signature, in the Base64 DER form the client checks.
        var signature = Convert.ToBase64String(key.SignData("""{"size":3,"root":"ab"}"""u8.ToArray(),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        var checkpoint = new TlogCheckpoint { Size = 3, Root = "ab" };
        Assert.True(LicenseClient.VerifyCheckpoint(checkpoint, signature, pem));
        // Size 4 changes the signed text, so the same signature fails.
        Assert.False(LicenseClient.VerifyCheckpoint(new TlogCheckpoint { Size = 4, Root = "ab" }, signature, pem));
        // Bad Base64 and a null key both give false rather than an exception.
        Assert.False(LicenseClient.VerifyCheckpoint(checkpoint, "not base64!", pem));
        Assert.False(LicenseClient.VerifyCheckpoint(checkpoint, signature, null));
    }

    [Fact]
    public async Task TlogInfoAndProof_ReadTheServersJson()
    {
        using var server = new TestServer(("/api/tlog", """{"checkpoint":{"size":3,"root":"ab"},"signature":"c2ln"}"""),
            ("/api/tlog/proof", """{"leaf":"aa","root":"bb","proof":[{"side":"left","hash":"cc"}]}"""));
        using var client = Client(server.Url);
        var info = await client.TlogInfoAsync();
        Assert.Equal((3L, "ab", "c2ln"), (info!.Checkpoint!.Size, info.Checkpoint.Root, info.Signature));
        var proof = await client.TlogProofAsync("L1");
        Assert.Equal(("aa", "bb", "left", "cc"), (proof!.Leaf, proof.Root, proof.Proof![0].Side, proof.Proof[0].Hash));
        // Index 1 is the proof request, whose body carries only the licence id.
        Assert.Equal("""{"licenseId":"L1"}""", server.Received[1].Body);
    }

    [Fact]
    public void DeviceIdValue_IsTheOptionElseTheMachineCode()
    {
        using var named = Client(NoServer);
        Assert.Equal("dev 1", named.DeviceIdValue());
        using var client = Client(NoServer, deviceId: null);
        Assert.Matches("^[0-9a-f]{64}$", client.DeviceIdValue());
        Assert.Equal(DeviceCode.Get(), client.DeviceIdValue());
    }
}
