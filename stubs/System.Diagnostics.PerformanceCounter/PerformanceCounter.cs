// Stand-in for System.Diagnostics.PerformanceCounter, whose counters exist only on Windows (on Linux
// every member throws PlatformNotSupportedException). Each counter is a file that holds its value:
// <temp folder>/PerformanceCounters/<category>/<instance>/<counter>.
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Diagnostics
{
    /// <summary>
    /// A category of performance counters, such as W3SVC_W3WP
    /// </summary>
    public class PerformanceCounterCategory
    {
        public PerformanceCounterCategory(string categoryName)
        {
            CategoryName = categoryName;
        }

        public string CategoryName { get; private set; }

        /// <summary>
        /// Gets the names of the instances that have counters in the category
        /// </summary>
        public string[] GetInstanceNames()
        {
            var folder = Path.Combine(PerformanceCounter.Root, CategoryName);
            return Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName).ToArray() : new string[0];
        }
    }

    /// <summary>
    /// One counter of one instance
    /// </summary>
    public class PerformanceCounter
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "PerformanceCounters");

        private readonly string _file;

        public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly)
        {
            // readOnly is ignored here, whereas the real PerformanceCounter throws
            // InvalidOperationException when a read-only counter is incremented.
            _file = Path.Combine(Root, categoryName, instanceName, counterName);
        }

        /// <summary>
        /// Gets the counter's value, 0 before its first increment
        /// </summary>
        public float NextValue()
        {
            return File.Exists(_file) ? Single.Parse(File.ReadAllText(_file), CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Adds one to the counter's value
        /// </summary>
        public long Increment()
        {
            var value = (long)NextValue() + 1;
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            // written whole and then moved, so that a reader never sees half a value
            var temp = String.Format("{0}.{1}.tmp", _file, Environment.ProcessId);
            File.WriteAllText(temp, value.ToString(CultureInfo.InvariantCulture));
            File.Move(temp, _file, true);
            return value;
        }
    }
}
