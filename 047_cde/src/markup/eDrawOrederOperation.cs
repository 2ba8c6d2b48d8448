/*
 * Four draw-order moves, a step or all the way, in either direction; BRING_FORWARD is 0.
 */
namespace markup
{
    public enum eDrawOrederOperation
    {
        BRING_FORWARD,
        BRING_TO_FRONT,
        SEND_BACKWARD,
        SEND_TO_BACK
    }
}
