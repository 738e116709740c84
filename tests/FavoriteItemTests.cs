/*
 * Checks that FavoriteItem takes Title from the name attribute and dir, percat, year, per, filter
 * and guid from attributes of the same names, and that a node lacking filter makes its constructor
 * throw.
 */
using System.Xml;
using ValmeVex;
using Xunit;

public class FavoriteItemTests
{
    /// <summary>
    /// Parses the attributes into an item element under a root element and returns that item
    /// element.
    /// </summary>
    private static XmlNode item(string attrs)
    {
        var d = new XmlDocument();
        d.LoadXml("<root><item " + attrs + "/></root>");
        return d.DocumentElement.FirstChild;
    }

    [Fact]
    public void ReadsAllSevenAttributesAndRefusesANodeLackingOne()
    {
        var f = new FavoriteItem(item("name='Квартал ФНС' dir='0' percat='1' year='2024' per='2' filter='ндфл' guid='g1'"));
        Assert.Equal(("Квартал ФНС", "0", "1", "2024", "2", "ндфл", "g1"), (f.Title, f.dir, f.percat, f.year, f.per, f.filter, f.guid));

        Assert.Throws<NullReferenceException>(() => new FavoriteItem(item("name='x' dir='0' percat='1' year='2024' per='2' guid='g1'")));
    }
}
