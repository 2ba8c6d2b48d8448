/*
 * On Awake, sets each listed StyleController's InteractiveArea to this object's Area, so the
 * interaction state of this one area drives the styling of all of them. Null entries are skipped,
 * and it also runs in edit mode.
 */
namespace ui.common
{
    using UnityEngine;

    [ExecuteInEditMode]
    [RequireComponent(typeof(Area))]
    public sealed class ComplexStyleController : MonoBehaviour
    {
        [SerializeField]
        private StyleController[] dependensies;

        private Area Holder
        {
            get;
            set;
        }

        private void Awake()
        {
            this.Holder = this.GetComponent<Area>();

            if (this.dependensies != null)
            {
                foreach (StyleController dependens in this.dependensies)
                {
                    if (dependens == null)
                    {
                        continue;
                    }

                    dependens.InteractiveArea = this.Holder;
                }
            }
        }
    }
}
