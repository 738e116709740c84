/*
 * An empty internal class with no members and no behaviour.
 */
namespace ValmeVex.util
{
    class Class1
    {
    }

}
