using System;
using System.Diagnostics;

namespace Syvanix.SecureKey.Mcp;

/// <summary>
/// Configuration for the securekey-mcp server.
/// </summary>
public sealed class McpVaultOptions
{
    /// <summary>Path to the .askey vault file.</summary>
    public string VaultPath { get; set; } = string.Empty;

    /// <summary>
    /// Filesystem directory approved roots must resolve under.
    /// </summary>
    public string AllowedRootDir { get; set; } = string.Empty;

    /// <summary>
    /// Kill-switch file path.
    /// </summary>
    public string KillSwitchPath { get; set; } = string.Empty;

    /// <summary>
    /// Optional shared secret for mutating tool calls.
    /// </summary>
    public string ApprovalToken { get; set; } = string.Empty;

    /// <summary>Refill rate per minute for the mutation token bucket.</summary>
    public int MaxMutationsPerMinute { get; set; } = 30;

    /// <summary>Burst capacity for the mutation token bucket.</summary>
    public int BurstCapacity { get; set; } = 10;
}

/// <summary>Token-bucket rate limiter for mutating operations. Thread-safe.</summary>
internal sealed class TokenBucketLimiter
{
    private readonly int m_capacity;
    private readonly double m_refillPerSecond;
    private readonly object m_lock = new();
    private double m_tokens;
    private long m_lastTicks;

    public TokenBucketLimiter(int capacity, int perMinute)
    {
        m_capacity = Math.Max(1, capacity);
        // Minutes are turned into a per-second rate, and values below one are raised to one so
        // refill never stops. For example, 30 per minute gives 0.5 tokens per second.
        m_refillPerSecond = Math.Max(1, perMinute) / 60.0;
        // The bucket starts full, so a burst of up to capacity calls succeeds at once.
        m_tokens = m_capacity;
        m_lastTicks = Stopwatch.GetTimestamp();
    }

    /// <summary>Attempt to consume one token; returns false when the bucket is empty.</summary>
    public bool TryConsume()
    {
        lock (m_lock)
        {
            long now = Stopwatch.GetTimestamp();
            double elapsed = (now - m_lastTicks) / (double)Stopwatch.Frequency;
            // The timestamp advances on every call, even a rejected one, so no elapsed time is
            // counted twice.
            m_lastTicks = now;

            if (elapsed > 0)
            {
                // Refill is capped at capacity, so an idle bucket never holds more than one burst.
                m_tokens = Math.Min(m_capacity, m_tokens + elapsed * m_refillPerSecond);
            }

            // A fractional balance cannot pay for a call; a whole token is needed.
            if (m_tokens < 1)
            {
                return false;
            }

            m_tokens -= 1;
            return true;
        }
    }
}
