/*
 * Declares an empty class with no members in the miniCPF namespace.
 */
namespace miniCPF
{
    class oldStuff
    {
    }
}
