/*
 * Shortens CPU, GPU and network-adapter names, hashes byte arrays, reads the Windows build from
 * the registry, and throttles work per key. The throttle keeps each key's last firing time in one
 * shared concurrent map, which isTimedout reads and advances and resetTimeout clears. Each name
 * cleaner strips fixed substrings and then passes the result to removeDoubleSpaces to close the
 * gaps left behind.
 */
using System;
using System.Collections.Concurrent;
using norveRio;

namespace ObvaZa
{
    public class Common
    {
        /// <summary>
        /// Maps a throttle key to the timer value at which isTimedout last returned true for it.
        /// </summary>
        static ConcurrentDictionary<string, int> timedoutMap = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Uses the sdbm scheme, hash = hash * 65599 + byte, wrapping in 32 bits. For {1, 2} it
        /// gives 1, then 2 + 64 + 65536 - 1 = 65601. An empty array yields 0.
        /// </summary>
        public static uint getHashCode(byte[] bytes)
        {
            uint hash = 0;
            for (int i = 0; i < bytes.Length; i++) hash = bytes[i] + ((hash << 6) + (hash << 16) - hash);
            return hash;
        }

        public static string getWindowsVersion()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    object currentBuild = key?.GetValue("CurrentBuild");
                    object ubr = key?.GetValue("UBR");
                    // Both values must have the expected types, a string build and an integer UBR,
                    // so build "19045" with UBR 3803 gives "19045.3803". A missing key, any other
                    // types or any exception give null.
                    if (currentBuild is string && ubr is int) return string.Format("{0}.{1}", currentBuild, ubr);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns true on the first call for a key, and after that only once timeoutMs has passed
        /// since the last true, when it also stores the new time. With 1000 recorded and a timeout
        /// of 500, a call at 1300 is false and one at 1600 is true and stores 1600.
        /// </summary>
        public static bool isTimedout(string key, int timeoutMs)
        {
            var ticks = wCommon.getTimerMs();

            int oldTicks;
            if (timedoutMap.TryGetValue(key, out oldTicks))
            {
                if (ticks - oldTicks < timeoutMs) return false;
                // TryUpdate succeeds only if the stored value is still oldTicks, so when callers
                // race past the timeout only one of them gets true.
                return timedoutMap.TryUpdate(key, ticks, oldTicks);
            }

            return timedoutMap.TryAdd(key, ticks);
        }

        public static string removeCpuStr(string str)
        {
            // Removes family and generation prefixes and the Processor suffix, so "AMD Ryzen 7
            // 5800X 8-Core Processor" becomes "5800X 8-Core". A null input skips the whole Replace
            // chain.
            return removeDoubleSpaces(str?.Replace("AMD Ryzen 3 ", "").
                Replace("AMD Ryzen 5 ", "").
                Replace("AMD Ryzen 7 ", "").
                Replace("AMD Ryzen 9 ", "").
                Replace("with Radeon Graphics", "").
                Replace("with Radeon Vega Graphics", "").
                Replace("Intel Celeron ", "").
                Replace("Intel Core ", "").
                Replace("Intel Pentium ", "").
                Replace("Intel Xeon ", "").
                Replace("11th Gen ", "").
                Replace("12th Gen ", "").
                Replace("13th Gen ", "").
                Replace("14th Gen ", "").
                Replace("15th Gen ", "").
                Replace(" Processor", ""));
        }

        public static string removeDoubleSpaces(string str)
        {
            // Splitting on spaces with empty entries dropped removes leading, trailing and
            // repeated spaces before the pieces are joined with one space.
            return wCommon.arrayConcatenate(str?.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), " ");
        }

        public static string removeGpuStr(string str)
        {
            // "Intel(R)" is removed before "Intel" so no stray "(R)" is left behind. "NVIDIA
            // GeForce RTX 3060" ends as "RTX 3060".
            return removeDoubleSpaces(str?.Replace("AMD", "").
                Replace("Radeon", "").
                Replace("NVIDIA", "").
                Replace("GeForce", "").
                Replace("Graphics", "").
                Replace("Intel(R)", "").
                Replace("Intel", "").
                Trim());
        }

        public static string removeNicStr(string str)
        {
            // "Intel(R) Ethernet Connection (2) I219-V" loses "(R)", "Ethernet", "Connection" and
            // "(2)", which leaves "Intel I219-V" once the spaces collapse.
            return removeDoubleSpaces(str?.Replace("(R)", "").
                Replace("Ethernet", "").
                Replace("Gigabit", "").
                Replace("Network", "").
                Replace("Connection", "").
                Replace("(2)", "").
                Replace("(3)", "").
                Replace("(4)", "").
                Replace("(5)", "").
                Replace("(6)", "").
                Replace("(7)", "").
                Replace("(8)", "").
                Replace("(9)", "").
                Replace("(10)", "").
                Replace("(11)", "").
                Replace("(12)", "").
                Replace("(13)", "").
                Replace("(14)", "").
                Replace("(15)", "").
                Replace("Family", "").
                Replace("Controller", "").
                Replace("Gaming", "").
                Replace("Adapter", "").
                Replace("GbE", "").
                Replace("PCIe", "").
                Replace("PCI-E", "").
                Replace("(NDIS 6.30)", "").
                Trim());
        }

        /// <summary>
        /// Repeatedly cuts from the first '(' through the next ')' and trims, and stops when there
        /// is no '(' or no ')' after it. "Foo (A) Bar (B)" becomes "Foo  Bar", keeping the inner
        /// double space.
        /// </summary>
        public static string removeParenthesis(string str)
        {
            if (str == null) return str;

            while (true)
            {
                int i1;
                i1 = str.IndexOf('(');
                if (i1 == -1) break;

                var i2 = str.IndexOf(')', i1 + 1);
                if (i2 == -1) break;

                str = (str.Substring(0, i1) + (str.Length > i2 + 1 ? str.Substring(i2 + 1) : null)).Trim();
            }

            return str;
        }

        public static void resetTimeout(string key)
        {
            // After removal, the next isTimedout call for this key returns true at once.
            timedoutMap.TryRemove(key, out _);
        }
    }
}
