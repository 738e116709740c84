/*
 * Holds one saved favourite report setting. FavoriteItem reads the name, dir, guid, percat, year,
 * per and filter attributes of an XML node into string properties. FavoriteItemVerbosed carries
 * the same fields except guid.
 */
using System.Xml;

namespace ValmeVex
{
    public class FavoriteItemVerbosed
    {
        public string Title { get; set; }

        public string dir { get; set; }

        public string percat { get; set; }

        public string year { get; set; }

        public string per { get; set; }

        public string filter { get; set; }

    }

    public class FavoriteItem
    {
        /// <summary>
        /// All seven attributes must be present on the node. The name attribute goes into Title.
        /// </summary>
        public FavoriteItem(XmlNode n)
        {
            Title = n.Attributes["name"].Value;
            dir = n.Attributes["dir"].Value;

            guid = n.Attributes["guid"].Value;

            percat = n.Attributes["percat"].Value;
            year = n.Attributes["year"].Value;

            per = n.Attributes["per"].Value;
            filter = n.Attributes["filter"].Value;
        }

        public string guid { get; set; }

        public string Title { get; set; }

        public string dir { get; set; }

        public string percat { get; set; }

        public string year { get; set; }

        public string per { get; set; }

        public string filter { get; set; }

    }

}
