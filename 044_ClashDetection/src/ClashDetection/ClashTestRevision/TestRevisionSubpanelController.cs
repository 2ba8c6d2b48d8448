using ui6;
using ClashDetection.ClashTestRevision;


namespace ClashDetection.ClashTestRevision
{
}
