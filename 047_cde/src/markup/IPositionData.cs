// Written from its callers: the saved position of a markup shape (each shape has its own PositionData).
namespace markup
{
    public interface IPositionData
    {
    }
}
