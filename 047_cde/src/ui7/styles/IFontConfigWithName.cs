
/*
 * Gives a font configuration a Name string that can be read and written.
 */
namespace ui7.styles
{
    public interface IFontConfigWithName
    {
        public string Name
        {
            get; set;
        }
    }
}
