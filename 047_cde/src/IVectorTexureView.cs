// Written from its callers: the view a vector sheet is drawn into; callers only pass it on and key caches by it.
public interface IVectorTexureView
{
}
