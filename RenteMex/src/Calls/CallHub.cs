namespace RenteMex.Calls;

/// <summary>Connectivity score the hub elects by (uplink-dominant).</summary>
public sealed class CallStats
{
    public string Address { get; set; } = "";
    public string Platform { get; set; } = "windows";
    public double UplinkKbps { get; set; }
    public double RttMs { get; set; } = 40;
    public double CpuPercent { get; set; }
    public bool CanHost { get; set; } = true;
}

public static class CallHub
{
    public const int MaxParticipants = 8;
    public const double HandoffRatio = 1.15;

    /// <summary>
    /// Score is 0 for null, non-hosting or non-Windows stats, and Elect treats 0 as ineligible.
    /// Anything eligible starts at 15000. Example: uplink 2000, RTT 40, CPU 25% gives 15000 + 2000
    /// + 2000 + 3000 = 22000.
    /// </summary>
    public static double Score(CallStats? stats)
    {
        if (stats == null || !stats.CanHost) return 0;
        if (!string.Equals(stats.Platform, "windows", StringComparison.OrdinalIgnoreCase)) return 0;
        var up = Math.Clamp(stats.UplinkKbps, 0, 20000);
        // RTT is floored at 20 ms, so this term tops out at 4000 and a zero or negative RTT cannot
        // divide by zero.
        var rtt = 80000.0 / Math.Max(20, stats.RttMs);
        var cpu = Math.Clamp(100 - stats.CpuPercent, 0, 100) * 40;
        return 15000 + up + rtt + cpu;
    }

    public static string? Elect(IReadOnlyList<CallStats> stats, string? currentHub = null)
    {
        // Without eligible participants the current hub is kept rather than cleared.
        var eligible = stats.Where(s => Score(s) > 0).ToList();
        if (eligible.Count == 0) return currentHub;
        // Ties on score go to the lowest address, so every peer computes the same winner.
        var best = eligible.OrderByDescending(Score).ThenBy(s => s.Address, StringComparer.OrdinalIgnoreCase).First();
        if (string.IsNullOrEmpty(currentHub)) return best.Address;
        var keeping = eligible.FirstOrDefault(s => s.Address.Equals(currentHub, StringComparison.OrdinalIgnoreCase));
        if (keeping == null) return best.Address;
        // Hysteresis keeps the hub unless the challenger scores at least 15% more, e.g. 22000
        // needs 25300 to take over.
        return Score(best) >= Score(keeping) * HandoffRatio ? best.Address : keeping.Address;
    }

    public static bool CanHandoff(IReadOnlyList<CallStats> stats, int participantCount) =>
        participantCount >= 2 && stats.Count >= participantCount && stats.All(s => string.Equals(s.Platform, "windows", StringComparison.OrdinalIgnoreCase));
}
