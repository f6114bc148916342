using System;
using System.Net;
using System.Xml;
using Voltaic.UI.Properties;

namespace Voltaic.Util
{
    /// <summary>
    /// Reads the update feed, an RSS appcast whose items carry their build number in the
    /// sparkle:version of their enclosure.
    /// </summary>
    class SparkleReader
    {
        private const String SPARKLE_NAMESPACE = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        private static SparkleReader instance;

        public static SparkleReader getInstance()
        {
            if (instance == null)
                instance = new SparkleReader();
            return instance;
        }

        /// <summary>The newest build in the feed; throws when the feed can't be read or has none.</summary>
        public String build()
        {
            XmlDocument feed = new XmlDocument();
            using (WebClient client = new WebClient())
            {
                feed.LoadXml(client.DownloadString(Resources.VoltaicUpdateURL));
            }
            XmlNamespaceManager ns = new XmlNamespaceManager(feed.NameTable);
            ns.AddNamespace("sparkle", SPARKLE_NAMESPACE);
            int newest = -1;
            foreach (XmlNode version in feed.SelectNodes("/rss/channel/item/enclosure/@sparkle:version", ns))
            {
                newest = Math.Max(newest, Int32.Parse(version.Value));
            }
            if (newest < 0)
                throw new Exception("No build in the update feed");
            return newest.ToString();
        }
    }
}
