/*
 * Command-line demo of the client: given an API base and a product id, it prints the device code
 * and the buy link and checks the licence. It activates a third argument when one is given, and
 * asks for a trial when the last result is not valid. Too few arguments exit with 2.
 */
using Ixnovan.License;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: example <apiBase> <productId> [code]");
    return 2;
}

using var client = new LicenseClient(new LicenseClientOptions { ApiBase = args[0], ProductId = int.Parse(args[1]) });
Console.WriteLine($"device: {client.DeviceIdValue()}");
Console.WriteLine($"buy: {client.BuyUrl()}");
try
{
    var result = await client.CheckAsync();
    Print("check", result);
    if (args.Length > 2)
    {
        result = await client.ActivateAsync(args[2]);
        Print("activate", result);
    }
    if (!result.Valid) Console.WriteLine($"trial: {(await client.TrialAsync()).State}");
}
catch (LicenseException e)
{
    Console.WriteLine($"error: {e.Code} {e.Message}");
}
return 0;

static void Print(string job, LicenseResult r) => Console.WriteLine($"{job}: {r.State} {r.Reason} {r.Message}");
