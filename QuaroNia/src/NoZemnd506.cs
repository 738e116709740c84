/*
 * Inherits all NoZemnd505 behaviour unchanged.
 */
namespace QuaroNia
{
    class NoZemnd506 : NoZemnd505
    {
    }
}
