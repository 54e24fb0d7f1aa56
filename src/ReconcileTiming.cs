using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace XRays
{
    // Opt-in timing of the reconcile passes. A pass is split at named marks - everything
    // since the previous mark is that phase. Time can also be added to a phase from a
    // stamp, for work that runs between marks.
    //
    // Written at most once a second, in aggregate - a log line per pass would measure the
    // logging rather than the work.
    internal static class ReconcileTiming
    {
        public static bool Enabled;

        private const float LogInterval = 1.0f;

        // The fixed phases, in the order they are written; other names follow as they come.
        private static readonly List<string> PhaseNames = new List<string> { "terrain", "water", "clouds", "mist", "player", "roots", "of which collect", "of which names", "apply" };

        private static readonly Dictionary<string, Stat> Phases = new Dictionary<string, Stat>(StringComparer.Ordinal);
        private static readonly Stat Total = new Stat();
        private static readonly Stopwatch Watch = new Stopwatch();
        private static readonly StringBuilder Line = new StringBuilder(320);

        private static double lastMark;
        private static long passes;
        private static float windowTimer;

        static ReconcileTiming()
        {
            // The fixed phases are registered up front, so Reset and Write can index Phases[name]
            // directly.
            foreach (string name in PhaseNames) Phases[name] = new Stat();
        }

        public static void Begin()
        {
            if (!Enabled) return;

            // The pass before is closed: Total takes one sample a pass, its time to its last mark.
            if (lastMark > 0d) Total.Add(lastMark);

            Watch.Restart();
            lastMark = 0d;
            passes++;
        }

        // Closes the phase that began at the previous mark (or at Begin).
        public static void Mark(string name)
        {
            // Before the first Begin, lastMark has no matching start, so such marks are dropped.
            if (!Enabled || passes == 0) return;

            double now = Watch.Elapsed.TotalMilliseconds;
            // For example, marks at 2.0 ms and then 5.5 ms give the second phase 3.5 ms.
            double duration = now - lastMark;

            lastMark = now;

            // Only marked time goes into Total, at the pass's close. Time added with AddSince
            // counts in its own phase alone.
            Of(name).Add(duration);
        }

        // A start time for AddSince: 0 while disabled.
        public static long Stamp()
        {
            // A stamp of 0 means no stamp, and AddSince ignores it, so a stamp taken while
            // disabled never records.
            return Enabled ? Stopwatch.GetTimestamp() : 0L;
        }

        // Adds the time since such a Stamp to a phase.
        public static void AddSince(string name, long stamp)
        {
            if (!Enabled || stamp == 0 || passes == 0) return;

            // Stopwatch ticks are converted to milliseconds. For example, 30000 ticks at 10 MHz
            // give 3 ms.
            double duration = (Stopwatch.GetTimestamp() - stamp) * 1000.0 / Stopwatch.Frequency;

            Of(name).Add(duration);
        }

        public static void Tick(float deltaTime)
        {
            if (!Enabled)
            {
                // Turning timing off discards the open window, so turning it back on starts from
                // zero.
                if (windowTimer > 0f || passes > 0) Reset();

                return;
            }

            windowTimer += deltaTime;

            // The window closes at the first tick at or past one second, and Write gets the real
            // length, for example 1.02 s.
            if (windowTimer < LogInterval) return;

            // The window's last pass is closed here, the ones before it by the next Begin.
            if (lastMark > 0d) Total.Add(lastMark);

            if (passes > 0) Write(windowTimer);

            Reset();
        }

        // A name outside the fixed phases gets figures of its own, written after them.
        private static Stat Of(string name)
        {
            Stat stat;

            if (!Phases.TryGetValue(name, out stat))
            {
                stat = new Stat();
                Phases[name] = stat;
                PhaseNames.Add(name);
            }

            return stat;
        }

        private static void Reset()
        {
            windowTimer = 0f;
            passes = 0;
            lastMark = 0d;
            Total.Reset();

            foreach (string name in PhaseNames) Phases[name].Reset();
        }

        private static void Write(float seconds)
        {
            Line.Length = 0;
            Line.Append("Reconcile timing over ");
            Line.Append(seconds.ToString("0.0", CultureInfo.InvariantCulture));
            Line.Append(" s (");
            Line.Append(passes);
            Line.Append(passes == 1 ? " pass), all in ms: " : " passes), all in ms: ");

            Append(Line, "total", Total);

            foreach (string name in PhaseNames)
            {
                Stat stat = Phases[name];

                // Phases with no sample in this window are left out of the line.
                if (stat.Count == 0) continue;

                Line.Append(" | ");
                Append(Line, name, stat);
            }

            XRays.Instance?.Log.LogInfo(Line.ToString());
        }

        // Average over the window (min-max) in milliseconds.
        private static void Append(StringBuilder builder, string name, Stat stat)
        {
            builder.Append(name);
            builder.Append(' ');
            builder.Append((stat.Sum / stat.Count).ToString("0.0", CultureInfo.InvariantCulture));
            builder.Append(" (");
            builder.Append(stat.Min.ToString("0.0", CultureInfo.InvariantCulture));
            builder.Append('-');
            builder.Append(stat.Max.ToString("0.0", CultureInfo.InvariantCulture));
            builder.Append(')');
        }

        // One window's figures of a phase.
        private class Stat
        {
            public long Count;

            public double Sum;

            public double Min;

            public double Max;

            public void Add(double value)
            {
                // The first value sets both Min and Max, so the zeros left by Reset never show.
                if (Count == 0 || value < Min) Min = value;
                if (Count == 0 || value > Max) Max = value;

                Count++;
                Sum += value;
            }

            public void Reset()
            {
                Count = 0;
                Sum = 0d;
                Min = 0d;
                Max = 0d;
            }
        }
    }
}
