/*
 * Runs named countdown timers against the clock passed to Elapse, and holds key-value settings
 * read from a file beside the assembly. SetTimer stamps a due time from the last frame's clock.
 * Elapse fires each due timer by calling the program's public method named _etimertick_ plus the
 * timer's name. GetConfig returns a loaded value or the caller's default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BlocklyAts
{
    // Timers on the simulator's clock and the settings file that the program reads.
    public class FunctionCompanion
    {
        private class Countdown
        {
            public double Due;
            public double Ms;
            public bool Cycle;
        }

        private readonly Dictionary<string, Countdown> _t = new Dictionary<string, Countdown>();
        private readonly Dictionary<Tuple<string, string>, object> _cfg = new Dictionary<Tuple<string, string>, object>();
        /// <summary>
        /// This is the clock of the last Elapse, 0 before the first one; SetTimer measures from it.
        /// </summary>
        private double _now;

        public void SetTimer(string name, int ms, bool cycle)
        {
            // Reusing a name replaces and restarts that timer. Example: after a frame at 100,
            // SetTimer with 5000 ms is due at 5100.
            _t[name] = new Countdown { Due = _now + ms, Ms = ms, Cycle = cycle };
        }

        public void CancelTimer(string name, bool callHandler)
        {
            _t.Remove(name);
        }

        // Called by ApiProxy at the start of each frame: runs the handler of each countdown that has
        // run out, before the program's Elapse.
        public void Elapse(double time, AtsProgram p)
        {
            _now = time;
            // The keys are copied so handlers can set or cancel timers during the loop. A timer
            // cancelled by an earlier handler is skipped by the TryGetValue check, and one added
            // now waits for the next frame.
            foreach (var name in new List<string>(_t.Keys))
            {
                Countdown t;
                if (!_t.TryGetValue(name, out t) || t.Due > time)
                {
                    continue;
                }
                if (t.Cycle)
                {
                    // Due advances by one period per frame, so after a long gap a cycling timer
                    // fires once per frame until it catches up. With Ms 100 and Due 100, a frame
                    // at 350 fires it and leaves Due 200, which fires again on the next frame.
                    t.Due += t.Ms;
                }
                else
                {
                    // The timer is removed before its handler runs, so the handler can arm the
                    // same name again.
                    _t.Remove(name);
                }
                // If no such public method exists, GetMethod returns null and Invoke throws
                // NullReferenceException.
                p.GetType().GetMethod("_etimertick_" + name).Invoke(p, null);
            }
        }

        public void LoadConfig(string file)
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(FunctionCompanion).Assembly.Location), file);
            if (!File.Exists(path))
            {
                // Without the file no settings are loaded, and GetConfig returns each default.
                return;
            }
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (eq > 0)
                {
                    var value = line.Substring(eq + 1).Trim();
                    double d;
                    // Numbers are stored as double in the invariant culture, anything else as the
                    // trimmed string. A repeated key keeps the last value, and lines with no '='
                    // after the first character are skipped. Example: 0=1 under [POR] stores 1.0
                    // under (POR, 0).
                    _cfg[Tuple.Create(section, line.Substring(0, eq).Trim())] =
                        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : value;
                }
            }
        }

        public dynamic GetConfig(string section, string key, object defaultValue)
        {
            object v;
            return _cfg.TryGetValue(Tuple.Create(section, key), out v) ? v : defaultValue;
        }
    }
}
