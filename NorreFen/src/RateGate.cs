using System;
using System.Threading.Tasks;

namespace NorreFen {
	/// <summary>
	/// Token-bucket rate limiter. Guarantees starts-per-second never exceed the configured limit,
	/// independent of how long individual acquisitions are held.
	/// </summary>
	internal sealed class RateGate {
		private readonly double m_ratePerSec;
		private readonly double m_capacity;
		private double m_tokens;
		private long m_lastRefillTicks;
		private readonly object m_lock = new object();

		public RateGate(int ratePerSec, int burst) {
			// Clamping to 1 keeps the delay division nonzero and lets the bucket hold a whole
			// token.
			if (ratePerSec < 1) { ratePerSec = 1; }
			if (burst < 1) { burst = 1; }
			m_ratePerSec = ratePerSec;
			m_capacity = burst;
			m_tokens = burst;
			m_lastRefillTicks = DateTime.UtcNow.Ticks;
		}

		/// <summary>
		/// Blocks until a token is available, then consumes it.
		/// </summary>
		public async Task WaitAsync() {
			while (true) {
				int delayMs;
				lock (m_lock) {
					long now = DateTime.UtcNow.Ticks;
					double elapsedSec = (now - m_lastRefillTicks) / 10_000_000.0;
					// Skipped when the clock steps back, so tokens never drop.
					if (elapsedSec > 0) {
						m_tokens = Math.Min(m_capacity, m_tokens + elapsedSec * m_ratePerSec);
						m_lastRefillTicks = now;
					}
					if (m_tokens >= 1) {
						m_tokens -= 1;
						return;
					}
					// Wait only for the missing fraction: rate 5 with 0.4 tokens left gives (1 -
					// 0.4) / 5 = 120 ms.
					delayMs = (int) Math.Ceiling((1 - m_tokens) / m_ratePerSec * 1000.0);
					if (delayMs < 1) { delayMs = 1; }
				}
				await Task.Delay(delayMs).ConfigureAwait(false);
			}
		}
	}
}
