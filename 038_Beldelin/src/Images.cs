/*
 * Declares an empty class named Images with no members.
 */
namespace Beldelin
{
    class Images
    {
    }
}
