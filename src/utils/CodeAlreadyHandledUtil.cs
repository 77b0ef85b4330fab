using System;
using System.Collections.Generic;

namespace CalvaTo.utils
{
    /// <summary>
    /// Tells whether a code came already within the last milliseconds given. Every call records
    /// the code, so a code that keeps coming (a label kept before the camera) stays handled.
    /// </summary>
    public class CodeAlreadyHandledUtil
    {
        private readonly int windowMs;
        private readonly Dictionary<string, DateTime> lastSeen = new Dictionary<string, DateTime>();
        private readonly object lck = new object();

        public CodeAlreadyHandledUtil(int windowMs)
        {
            this.windowMs = windowMs;
        }

        public bool AlreadyHandledHandling(string code)
        {
            lock (lck)
            {
                var now = DateTime.Now;
                code = code ?? string.Empty;
                bool handled = lastSeen.TryGetValue(code, out var last) && (now - last).TotalMilliseconds < windowMs;
                lastSeen[code] = now;
                return handled;
            }
        }
    }
}
