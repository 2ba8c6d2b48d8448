/*
 * Holds an author's full name and numeric id as public fields, which default to null and 0.
 */
namespace amazon.lib
{
    public class Author
    {
         public string   fullName;
         public int    id;
    }
}
