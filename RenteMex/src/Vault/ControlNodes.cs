/*
 * Tracks which node in a fixed, ordered list of base URLs is active, starting with the first.
 * ReadyAsync probes a node's /ready endpoint, and PromoteAfterNetworkFailureAsync makes the first
 * ready node in list order the active one.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RenteMex.Protocol;

namespace RenteMex.Vault;

public static class ControlNodes
{
    public static readonly string[] Nodes =
    {
        "https://node2.nodes.example",
        "https://node3.nodes.example",
        "https://mail.mailhost.example"
    };

    private static int _activeIndex;
    public static string Active => Nodes[Volatile.Read(ref _activeIndex)];

    public static async Task<bool> ReadyAsync(string baseUrl, CancellationToken ct = default)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Either this 6-second limit or the caller's token can end the probe. Any exception,
            // cancellation included, gives false.
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/ready");
            using var response = await HttpJson.Client.SendAsync(request, timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<string?> PromoteAfterNetworkFailureAsync(CancellationToken ct = default)
    {
        for (var i = 0; i < Nodes.Length; i++)
        {
            var candidate = Nodes[i];
            if (await ReadyAsync(candidate, ct))
            {
                // If no node is ready, the method returns null and the active index stays as it
                // was.
                Volatile.Write(ref _activeIndex, i);
                return candidate;
            }
        }

        return null;
    }
}
