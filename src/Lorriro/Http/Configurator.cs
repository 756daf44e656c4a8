/*
 * Builds the one shared HttpManager from an XML document, mapping each strategy element's name
 * attribute to its timeout, which HttpManager applies in milliseconds.
 */
using System.Collections.Generic;
using System.Xml;

namespace Lorriro.Http
{
    internal static class Configurator
    {
        /// <summary>
        /// Null until Config runs; each Config call replaces it with a new manager.
        /// </summary>
        private static HttpManager _manager;

        public static void Config(XmlDocument doc)
        {
            var timeouts = new Dictionary<string, int>();
            foreach (XmlElement strategy in doc.GetElementsByTagName("strategy"))
            {
                // A repeated name keeps the last timeout; a missing or non-numeric timeout
                // attribute makes int.Parse throw FormatException.
                timeouts[strategy.GetAttribute("name")] = int.Parse(strategy.GetAttribute("timeout"));
            }
            _manager = new HttpManager(timeouts);
        }

        public static HttpManager GetManager()
        {
            return _manager;
        }
    }
}
