using System.Runtime.CompilerServices;
using Evvirel.Clashes;
using ui6;
using ui6.Translations;
using UnityEngine;
using Evvirel.Localization;
using Evvirel.Extensions;
using Service.Common.Contracts.Clashes.UI;

namespace ClashDetection.IgnoreClashes
{
}
