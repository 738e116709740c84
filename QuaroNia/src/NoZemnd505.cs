/*
 * Inherits all NoZemnd504 behaviour unchanged.
 */
namespace QuaroNia
{
    class NoZemnd505 : NoZemnd504
    {
    }
}
