/*
 * Produces a per-machine registration identifier and a display name for the machine.
 * GetRegistrationName returns a cached value when there is one, and otherwise calls
 * ResolveRegistrationName. That method scans network adapters on a worker thread and waits at most
 * 750 ms for a MAC address. If none arrives, it falls back to a short hash of machine name, user
 * name and OS version. The lock guards only reads and writes of the cache, so callers that arrive
 * at the same time can each resolve, and the last write wins.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace MiveZo.Services;

public static class HardwareIdHelper
{
    private static readonly object Gate = new();
    private static string? cachedRegistrationName;

    /// <summary>
    /// First active, non-loopback network interface MAC, with a hashed fallback when unavailable.
    /// </summary>
    public static string GetRegistrationName()
    {
        lock (Gate)
        {
            if (!string.IsNullOrWhiteSpace(cachedRegistrationName))
                return cachedRegistrationName!;
        }

        // Resolution runs outside the lock, so a slow adapter scan never holds it. Whatever comes
        // back, the fallback included, stays cached for the rest of the process.
        var value = ResolveRegistrationName();
        lock (Gate)
            cachedRegistrationName = value;
        return value;
    }

    private static string ResolveRegistrationName()
    {
        string? mac = null;
        try
        {
            // On timeout the scan keeps running in the background, but its result is dropped and
            // the fallback is used.
            var task = Task.Run(GetPrimaryMacAddress);
            if (task.Wait(TimeSpan.FromMilliseconds(750)))
                mac = task.Result;
        }
        catch
        {
            // fall through to fallback id
        }

        if (string.IsNullOrWhiteSpace(mac))
            return BuildFallbackId();
        return mac;
    }

    public static string GetMachineName()
    {
        // Order of preference: a real machine name, then the device model, then even "localhost",
        // then the literal UNKNOWN.
        var machine = Environment.MachineName?.Trim();
        if (!string.IsNullOrWhiteSpace(machine) && !string.Equals(machine, "localhost", StringComparison.OrdinalIgnoreCase))
            return machine;

        var model = DeviceInfo.Current.Model?.Trim();
        if (!string.IsNullOrWhiteSpace(model))
            return model;

        if (!string.IsNullOrWhiteSpace(machine))
            return machine;

        return "UNKNOWN";
    }

    private static string BuildFallbackId()
    {
        // The first 6 bytes of the SHA-256 hash become 12 uppercase hex characters, the same
        // length as a MAC rendered by GetPrimaryMacAddress.
        var composite = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(composite));
        var sb = new StringBuilder(12);
        for (var i = 0; i < 6; i++)
            sb.Append(hash[i].ToString("X2"));
        return sb.ToString();
    }

    private static string? GetPrimaryMacAddress()
    {
        try
        {
            // The first adapter in enumeration order that is up, is not loopback or tunnel, and
            // has a non-zero address wins.
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                    continue;

                var bytes = adapter.GetPhysicalAddress().GetAddressBytes();
                if (bytes.Length == 0 || bytes.All(b => b == 0))
                    continue;

                // Bytes are joined as uppercase hex with no separators, so the bytes 00 1A 2B 3C
                // 4D 5E give "001A2B3C4D5E".
                return string.Join("", bytes.Select(b => b.ToString("X2")));
            }
        }
        catch
        {
            // ignore — use fallback
        }

        return null;
    }
}
