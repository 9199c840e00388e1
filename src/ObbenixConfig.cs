/*
 * Serialized shape of TormeVia.json: a root URL and its setup archive entries.
 */
using System.Collections.Generic;

namespace TormeVia
{
    public class ObbenixConfig
    {

        public string RootUrl { get; set; }

        public List<ObbenixItem> Items { get; set; }
    }
}
