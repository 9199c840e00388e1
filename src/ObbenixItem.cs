/*
 * Describes one downloadable setup archive: its version text, its type (architecture, possibly
 * with " Full") and its URL, plus a parsed Version used for sorting.
 */
using System;

namespace TormeVia
{
    public class ObbenixItem
    {
        /// <summary>
        /// Text that does not parse, such as "5" or an empty value, gives 0.0, so such entries sort
        /// first.
        /// </summary>
        public Version FileVersion
        {
            get
            {
                if (!Version.TryParse(this.version, out Version result))
                    return new Version(0, 0);

                return result;
            }
        }

        public string version { get; set; }
        public string type { get; set; }
        public string url { get; set; }
        public override string ToString()
        {
            return $"{version} ( {type} )";
        }
    }
}
