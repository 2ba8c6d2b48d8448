/*
 * View that exposes its serialized Tumbler6 as an ITumbler.
 */
using UnityEngine;

namespace ui6
{
    public class TumblerPrefab6 : BaseView5, ITumblerPrefab
    {
        [SerializeField] private Tumbler6 tumbler;

        public ITumbler Tumbler => tumbler;
    }
}
