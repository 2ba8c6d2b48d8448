using ui6;
using UnityEngine;
using ui6.Translations;
using Service.Common;
using Service.Common.Contracts.Clashes.UI;
using Service.Common.Contracts.Translations;

namespace ClashDetection.ClashTestRevision
{
}
