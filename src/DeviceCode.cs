/*
 * Derives the device code from the trimmed text of /etc/machine-id, or from the machine name when
 * that file is absent or blank, hashed with SHA-256 and written as 64 lowercase hex digits.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ixnovan.License;

/// <summary>本机设备码：机器标识的 SHA-256（小写 hex），各产品、各进程一致。</summary>
public static class DeviceCode
{
    private const string MachineIdPath = "/etc/machine-id";
    // Worked out once per process.
    private static readonly string Code = Compute();

    public static string Get() => Code;

    private static string Compute()
    {
        var id = File.Exists(MachineIdPath) ? File.ReadAllText(MachineIdPath).Trim() : "";
        if (id.Length == 0) id = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
    }
}
