using ui6;
using ui6.Translations;
using ClashDetection.ClashTestRevision;


namespace ClashDetection.ClashTestRevision
{
}
