/*
 * Shows a color swatch and lets the user change it through the shared ColorPickerScreen. The color
 * button and the edit button both open the picker. The picker's callbacks either reset the row to
 * the default color passed to Init or apply the picked color. Init should run before the picker is
 * opened, so that the default-color callback has a value. SetIsEditMode decides whether the user
 * can reach the picker at all.
 */
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashIssueViewSettings
{
    public class SelectColorRowElement : MonoBehaviour
    {
        [SerializeField] private Button ButtonColor;
        [SerializeField] private Button ButtonEdit;
        [SerializeField] private Image SelectedColorImage;

        private Color defaultColor;
        public Color Color { get; private set; }

        private void Awake()
        {
            ButtonColor.onClick.AddListener(EditColorButtonClickedHandler);
            ButtonEdit.onClick.AddListener(EditColorButtonClickedHandler);
        }

        public void Init(Color defaultColor)
        {
            this.defaultColor = defaultColor;
        }

        public void SetIsEditMode(bool value)
        {
            ButtonEdit.gameObject.SetActive(value);
            ButtonColor.interactable = value;
        }

        public void SetColor(Color value)
        {
            // Alpha is forced to 1, so the stored Color and the swatch are always fully opaque,
            // whatever alpha the picker or the default color carries.
            value.a = 1;
            Color = value;
            SelectedColorImage.color = value;
        }

        private void EditColorButtonClickedHandler()
        {
            // The picker receives the current Color as its starting value. The lambdas read
            // defaultColor when they run, not when they are created, so a later Init call still
            // takes effect.
            System.Action onOpened = () => {};
            System.Action usedDefaultColorAction = () => SetColor(defaultColor);
            System.Action<Color32> userSelectedColor = (color) => SetColor(color);
            ColorPickerScreen.Instance.Open(Color, onOpened, usedDefaultColorAction, userSelectedColor);
        }
    }
}
