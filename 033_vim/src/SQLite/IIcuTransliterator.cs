/*
 * Declares seven string-to-string conversions whose names combine the letters C, D and W.
 */
namespace SQLite {
    public interface IIcuTransliterator
    {
        string C (string from);
        string D (string from);
        string W (string from);
        string CD (string from);
        string CDW (string from);
        string CW (string from);
        string DW (string from);
    }
}
