// Written from its implementer TextButtonToggle5: a ui5 element that shows a text.
namespace ui5
{
    public interface ITextElement5
    {
        string GetText();
    }
}
