using ui6;
using UnityEngine;

namespace ClashDetection.ClashTestRevision
{
}
