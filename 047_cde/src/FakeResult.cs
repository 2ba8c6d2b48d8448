/// <summary>
/// The empty result of a queued scene operation that returns nothing.
/// </summary>
public struct FakeResult
{
}
