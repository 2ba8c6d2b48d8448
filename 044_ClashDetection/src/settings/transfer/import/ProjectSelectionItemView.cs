/*
 * Row view that shows one project's title and renames its GameObject to match.
 */
using aux;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace settings.transfer.import
{
    using static TypeHelperShared;
    
    public sealed class ProjectSelectionItemView : BaseRadioGroupItem5<ProjectWrapper>
    {
        // ------------------------
        
        [Header("Common")]
        [SerializeField]
        private Text titleElement;

        
        // ------------------------
        
        protected override void Repaint(ProjectWrapper model)
        {
            var title = model.Title ?? string.Empty;
            titleElement.text = title;

            // Zero-padded sibling index plus title, so index 7 with title Alpha gives
            // "0007.Alpha", and a null title gives "0007.".
            gameObject.name = $"{SiblingIndex.Value:0000}.{title}";
        }
        
        // ------------------------

        public override void Release()
        {
            base.Release();
            
            titleElement.text = string.Empty;
            // The fixed name marks a released row.
            gameObject.name = "__free_to_use__";
        }
    }
}
