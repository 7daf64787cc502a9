// Stand-in for the licence server, for local runs of the example. It refuses every licence,
// activation and trial; its orders stay unpaid; it issues nothing, so its transparency log is empty.
using System.Collections.Concurrent;

var app = WebApplication.CreateBuilder(args).Build();
var orders = new ConcurrentDictionary<string, OrderRequest>();
object notInLog = new { ok = false, error = "许可不在日志中" };

app.MapPost("/api/find-license", () => new { ok = false });
app.MapPost("/api/activate", () => new { ok = false, message = "兑换码不存在" });
app.MapPost("/api/trial", () => new { ok = false, error = "暂不提供试用" });
app.MapPost("/api/order", (OrderRequest order) =>
{
    var orderId = Guid.NewGuid().ToString("N");
    orders[orderId] = order;
    return new { ok = true, orderId };
});
app.MapPost("/api/claim", (ClaimRequest claim) => orders.ContainsKey(claim.OrderId ?? "")
    ? (object)new { ok = false, waiting = true }
    : new { ok = false, error = "订单不存在" });
app.MapGet("/api/tlog", () => new { checkpoint = new { size = 0, root = (string?)null }, signature = (string?)null });
app.MapPost("/api/tlog/proof", () => notInLog);
app.MapPost("/api/tlog/check", () => notInLog);

app.Run();

record OrderRequest(int ProductId, string? DeviceId, string? Tier);
record ClaimRequest(string? OrderId);
