namespace SydeVex.Core
{
    using System;

    /// <summary>
    /// Экспоненциальная задержка с джиттером: 1 → 2 → 4 … → max, ± доля разброса.
    /// Джиттер нужен, чтобы сто пользователей не переподключались в одну секунду.
    /// </summary>
    public sealed class Backoff
    {
        private readonly TimeSpan _initial;
        private readonly TimeSpan _max;
        private readonly double _jitterFraction;
        private readonly Random _random;
        private int _attempt;

        public Backoff(TimeSpan? initial = null, TimeSpan? max = null, double jitterFraction = 0.3,
            Random random = null)
        {
            _initial = initial ?? TimeSpan.FromSeconds(1);
            _max = max ?? TimeSpan.FromSeconds(60);
            _jitterFraction = jitterFraction;
            _random = random ?? new Random();
            if (_jitterFraction < 0 || _jitterFraction >= 1)
            {
                throw new ArgumentOutOfRangeException(nameof(jitterFraction), jitterFraction,
                    "Доля джиттера должна быть в диапазоне [0, 1).");
            }
        }

        /// <summary>Попыток с последнего сброса.</summary>
        public int Attempt => _attempt;

        /// <summary>
        /// Each call returns the delay for the current attempt and then advances the counter. With
        /// the defaults of 1 s and 60 s, the base runs 1, 2, 4, 8, 16, 32, 60, 60 and so on.
        /// </summary>
        public TimeSpan NextDelay()
        {
            // Считаем в секундах как double: 2^n может переполнить любые временные типы.
            double baseSeconds = _initial.TotalSeconds * Math.Pow(2, _attempt);
            // Pow overflows to infinity once the attempt count is large, so it is clamped here
            // along with any value over max.
            if (baseSeconds > _max.TotalSeconds || double.IsInfinity(baseSeconds))
            {
                baseSeconds = _max.TotalSeconds;
            }

            // The counter grows without limit. The clamp above keeps the delay bounded even when
            // 2^n has become infinite.
            _attempt++;

            if (_jitterFraction <= 0)
            {
                return TimeSpan.FromSeconds(baseSeconds);
            }

            // Разброс симметричен относительно базы, чтобы среднее не сдвигалось.
            double spread = baseSeconds * _jitterFraction;
            // With a base of 4 s and a fraction of 0.3 the result falls in [2.8, 5.2) s. The lower
            // end stays above zero because the fraction is below 1.
            double jittered = baseSeconds - spread + (_random.NextDouble() * spread * 2);
            // At the cap the upward half of the spread is cut off, so delays near max lean below
            // it. For example, 60 ± 18 becomes the range [42, 60].
            if (jittered > _max.TotalSeconds)
            {
                jittered = _max.TotalSeconds;
            }

            return TimeSpan.FromSeconds(jittered);
        }

        /// <summary>
        /// Call this after a successful connection so the next failure starts again from the
        /// initial delay.
        /// </summary>
        public void Reset()
        {
            _attempt = 0;
        }
    }
}
