/*
 * Drives a color picker square. A point on the holder rectangle maps through ColorWheelModel to a
 * base color, and a separate brightness scales its RGB to give the effective Color. Every setter
 * stores state and calls Refresh, which tints colorElement and moves pickerElement to the base
 * color's square position; it then raises its own change event. Clicks pick a color only between
 * OnEnter and OnExit. A point whose color alpha is below the tolerance, such as a square corner
 * outside the wheel, is ignored.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using aux;

public sealed class ColorPickerController : MonoBehaviour
{
    [SerializeField]
    private Graphic colorElement;
    [SerializeField]
    private RectTransform pickerElement;
    [SerializeField]
    [Range(0, 255)]
    private int alphaTolerancy;
    public event Action OnColorWasChanged;
    /// <summary>
    /// Only RGB are scaled and alpha is kept. For example, brightness 0.5 on (1,0.4,0,1) gives
    /// (0.5,0.2,0,1).
    /// </summary>
    public Color Color
    {
        get
        {
            var result = BaseColor;
            result.r *= Brightness;
            result.g *= Brightness;
            result.b *= Brightness;

            return result;
        }
        set
        {
            //If alpha is zero, it means that the input color had no alpha channel info.
            if (Mathf.Approximately(value.a, 0))
            {
                _brightness = 1;
                _baseColor = value;

            }
            else
            {
                Vector2 pos = Vector2.zero;
                // Splits the input into a brightness (its largest channel) and a full-brightness
                // base color. For example, (0.5,0.25,0.25,1) gives brightness 0.5 and base
                // (1,0.5,0.5,1).
                ColorWheelModel.color2Square(value, ref pos.x, ref pos.y, ref _brightness);
                // Dividing by a near-zero brightness would inflate the channels, so a near-black
                // input becomes white at brightness 0.
                if (_brightness > 0.001f)
                    _baseColor = new Color(value.r / _brightness, value.g / _brightness, value.b / _brightness, value.a);
                else
                {
                    _brightness = 0;
                    _baseColor = Color.white;
                }
            }

            // The fields are written directly, so only OnColorWasChanged fires here, never the
            // brightness or base-color events.
            Refresh();

            //notify listeners
            OnColorWasChanged?.Invoke();
        }
    }

    /// <summary>
    /// Stores the two parts as given, without decomposing them; an exact repeat of the current
    /// values returns before Refresh and the event.
    /// </summary>
    public void SetColor(Color baseColor, float brightness)
    {
        // to avoid event of change color twice
        if (Mathf.Approximately(_brightness, brightness) && _baseColor == baseColor)
            return;

        _brightness = brightness;
        _baseColor = baseColor;

        Refresh();

        OnColorWasChanged?.Invoke();
    }

    #region Brightness

    public event Action OnBrightnessWasChanged;
    private float _brightness = 1;
    public float Brightness
    {
        get
        {
            return _brightness;
        }
        set
        {
            if (Mathf.Approximately(_brightness, value))
                return;

            _brightness = value;

            Refresh();
            OnBrightnessWasChanged?.Invoke();
        }
    }
    #endregion

    #region BaseColor

    public event Action OnBaseColorWasChanged;
    private Color _baseColor;
    public Color BaseColor
    {
        get
        {
            return _baseColor;
        }
        set
        {
            if (_baseColor == value)
                return;

            _baseColor = value;

            Refresh();

            OnBaseColorWasChanged?.Invoke();
        }
    }
    #endregion

    #region Refresh

    private void Refresh()
    {
        //Update the effective color & picker position
        colorElement.color = Color;

        float dummy = 0;
        Vector2 squarePos = Vector2.zero;
        // Only the position is wanted, so the brightness result goes into dummy and the stored
        // _brightness is left untouched.
        ColorWheelModel.color2Square(BaseColor, ref squarePos.x, ref squarePos.y, ref dummy);
        // Coordinates in -1..1 are scaled by half the holder size; for example, x 0.5 in a
        // 200-wide holder becomes an anchored x of 50.
        squarePos.x *= holder.rect.width * 0.5f;
        squarePos.y *= holder.rect.height * 0.5f;
        pickerElement.anchoredPosition = squarePos;
    }

    #endregion

    #region Event Tracking
    private RectTransform _holder;
    private RectTransform holder
    {
        get
        {
            // The RectTransform lookup is cached on first use.
            if (_holder == null)
                _holder = transform as RectTransform;

            return _holder;
        }
    }
    #endregion

    private void Start()
    {
        // Adopts the color under the picker's starting position without calling Refresh or raising
        // an event.
        Color c = GetColor(pickerElement.position);
        // A tolerance of 0 demands alpha 1, while 255 gives a threshold of 0 and accepts any
        // alpha.
        if (c.a >= ((255 - alphaTolerancy) / 255f))
            _baseColor = c;
    }

    private Color GetColor(Vector3 position)
    {
        Vector2 pos = default;
        UnityHelpersShared.ScreenPointToLocalPointInRectangle(holder, position, out pos);

        // Normalises to -1..1 and clamps to the square. A clamped corner such as (1,1) still has
        // radius about 1.41 and so comes back transparent.
        pos.x /= holder.rect.width * 0.5f;
        pos.y /= holder.rect.height * 0.5f;

        pos.x = Mathf.Clamp(pos.x, -1f, 1f);
        pos.y = Mathf.Clamp(pos.y, -1f, 1f);

        return ColorWheelModel.square2Color(pos.x, pos.y);
    }

    private bool isDraggable = false;

    public void OnEnter()
    {
        isDraggable = true;
    }

    public void OnExit()
    {
        isDraggable = false;
    }

    public void OnClick()
    {
        if (!isDraggable) return;

        // Uses the pointer position at the moment of the click.
        Vector3 pos = Input.mousePosition;
        Color c = GetColor(pos);

        if (c.a >= ((255 - alphaTolerancy) / 255f))
            BaseColor = c;
    }
}
