/*
 * Holds the shared state of one markup shape: its text, stroke, fill and arrow style, read from
 * optional raw vim markup in the constructor. Each style setter raises renderShapeChanged, which
 * in turn raises selectionChanged, so a renderer can poll these flags to know when to rebuild.
 * Subclasses supply hit testing, bounds, conversion back to vim markup, and the filling of one
 * render record. GetRenderData wraps that single record in a list, matching partsCount of 1.
 * Convert2Raw goes back out through the subclass's Convert2Vim and adds the editable and movable
 * flags.
 */
using UnityEngine;
using System.Collections.Generic;
using aux;
using markup.create;
using vim;
using static vim.Marker;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;

namespace markup
{
    public abstract class SingleShapeData : IDrawbleMarkup, IVectorMarkupDrawablePart
    {
        /// <summary>
        /// Half the stroke thickness plus the fixed 6 from _lineThreshold divided by image width.
        /// For example, thickness 0.01 and imgSize.x 1200 give 0.005 + 0.005 = 0.01. Until
        /// ChangeImageSize sets imgSize, x is 0 and the float division yields infinity.
        /// </summary>
        public float lineThreshold => strokeThickness * 0.5f + _lineThreshold / imgSize.x;
        public int Id { get; private set; }
        /// <summary>
        /// Replaces the Id the constructor drew from MarkupHelper.lastMarkupId with one supplied
        /// from another shape.
        /// </summary>
        public void SetIdFromOtherShape(int Id)
        {
            this.Id = Id;
        }
        /// <summary>
        /// Only a real change of value raises renderShapeChanged; assigning the current value
        /// leaves both flags untouched.
        /// </summary>
        public bool UpdateRenderShape
        {
            get => _renderShape;
            set
            {
                if (_renderShape != value)
                {
                    _renderShape = value;
                    renderShapeChanged = true;
                }
            }
        }
        /// <summary>
        /// Setting true also sets selectionChanged. Setting false leaves selectionChanged as it is,
        /// so the two flags are cleared separately.
        /// </summary>
        public bool renderShapeChanged
        {
            get => _renderShapeChanged;
            set
            {
                _renderShapeChanged = value;
                if (value)
                    selectionChanged = true;
            }
        }
        public bool selectionChanged { get; set; }
        public bool Movable { get; private set; }
        public bool CanEditText { get; private set; }
        public Vector2 imgSize { get; private set; }

        public void SetCanEditText(bool value) => CanEditText = value;
        public void SetMovable(bool value) => Movable = value;

        private float _lineThreshold = 6f;
        protected bool _renderShape = true;
        /// <summary>
        /// Starts true so a newly built shape counts as changed on the first render pass.
        /// </summary>
        public bool _renderShapeChanged = true;

        private string _text = string.Empty;

        /// <summary>
        /// Each shape takes a fresh Id by post-incrementing the shared counter. Without raw data,
        /// text editing and moving are both allowed. With raw data but no vimMarkup, only those two
        /// flags are copied and all style stays at the field defaults. Each markup section (text,
        /// stroke, arrow, fill) is optional, and a missing section keeps its defaults. Color
        /// conversions fall back to Black.
        /// </summary>
        public SingleShapeData(RawVimMarkupData raw = null)
        {
            Id = MarkupHelper.lastMarkupId++;
            vim.Marker.Markup markup = raw?.vimMarkup;

            if (raw != null)
            {
                CanEditText = raw.textEditable;
                Movable = raw.lineMoveable;
            }
            else
            {
                CanEditText = true;
                Movable = true;
            }

            if (markup == null) return;

            // text
            {
                MarkupText text = markup.text_data;
                if (text != null)
                {
                    this.text = text.text;
                    this.textAlignment = MarkupHelper.Convert2AlignmentEnum(text.alignment);
                    this.textSize = text.size;
                    this.eTextColor = MarkupHelper.Convert2ColorEnum(text.color, ColorTypeEnum.Black);
                }
            }
            
            // stroke
            {
                MarkupStroke stroke = markup.stroke;
                if (stroke != null)
                {
                    eStrokeType = MarkupHelper.Convert2StrokeEnum(stroke.type);
                    eStrokeColor = MarkupHelper.Convert2ColorEnum(stroke.color, ColorTypeEnum.Black);
                    strokeThickness = stroke.thickness;
                }
            }
            
            // arrow
            {
                MarkupArrow arrow = markup.arrow;
                if (arrow != null)
                {
                    arrowSize = arrow.size;
                    eArrowStart = MarkupHelper.Convert2ArrowEnum(arrow.startType);
                    eArrowEnd = MarkupHelper.Convert2ArrowEnum(arrow.endType);
                }
            }
            
            // fill
            {
                MarkupFill fill = markup.fill;
                if (fill != null)
                {
                    eFillColor = MarkupHelper.Convert2ColorEnum(fill.color, ColorTypeEnum.Black);
                    eOpacity = MarkupHelper.Convert2OpacityEnum(fill.opacity);
                }
            }
        }

        public virtual void OnBeforeRender()
        {
        }
        
        public virtual void ClearView()
        {
        }

        public virtual void RefreshWithTextExtents(float tWidth, float tHeight)
        {}

        /// <summary>
        /// Public entry point for hit testing; the test itself belongs to the subclass's
        /// IsClickedInternal.
        /// </summary>
        public bool IsClicked(Vector2 pos)
        {
            return IsClickedInternal(pos);
        }

        /// <summary>
        /// Stores the size that lineThreshold divides by. It raises only selectionChanged, not
        /// renderShapeChanged.
        /// </summary>
        public virtual void ChangeImageSize(Vector2 size)
        {
            imgSize = size;
            selectionChanged = true;
        }

        protected abstract bool IsClickedInternal(Vector2 pos);

        public virtual bool IsTextElement() => false;

        /// <summary>
        /// The new value is compared before null is turned into empty. Assigning null while _text
        /// is empty therefore still counts as a change and raises the flag.
        /// </summary>
        public string text
        {
            get => _text;
            set
            {
                if (_text != value)
                {
                    _text = value ?? string.Empty;
                    renderShapeChanged = true;
                }
            }
        }

        private ColorTypeEnum _eTextColor = ColorTypeEnum.Black;
        public Color textColor => _eTextColor.ConvertToColor();
        public ColorTypeEnum eTextColor
        {
            get => _eTextColor;
            set
            {
                if (_eTextColor != value)
                {
                    _eTextColor = value;
                    renderShapeChanged = true;
                }
            }
        }

        private float _textSize;
        /// <summary>
        /// Unlike text, alignment and the color setters, this setter raises renderShapeChanged even
        /// when the value is unchanged. The stroke thickness, stroke type, fill, opacity, arrow and
        /// text style setters below behave the same way.
        /// </summary>
        public float textSize
        {
            get => _textSize;
            set
            {
                _textSize = value;
                renderShapeChanged = true;
            }
        }

        private TextAlignmentEnum _textAlignment;
        public TextAlignmentEnum textAlignment
        {
            get => _textAlignment;
            set
            {
                if (_textAlignment != value)
                {
                    _textAlignment = value;
                    renderShapeChanged = true;
                }
            }
        }

        private float _strokeThickness = 0.001f;
        public float strokeThickness
        {
            get => _strokeThickness;
            set
            {
                _strokeThickness = value;
                renderShapeChanged = true;
            }
        }
        
        private ColorTypeEnum _eStrokeColor = ColorTypeEnum.Black;
        public Color strokeColor => _eStrokeColor.ConvertToColor();
        public ColorTypeEnum eStrokeColor
        {
            get => _eStrokeColor;
            set
            {
                if (_eStrokeColor != value)
                {
                    _eStrokeColor = value;
                    renderShapeChanged = true;
                }
            }
        }

        private LineTypeEnum _eStrokeType = LineTypeEnum.Type1;
        public LineTypeEnum eStrokeType
        {
            get => _eStrokeType;
            set
            {
                _eStrokeType = value;
                renderShapeChanged = true;
            }
        }

        /// <summary>
        /// Virtual so a subclass can report a fill color other than the one mapped from eFillColor.
        /// </summary>
        public virtual Color fillColor => _eFillColor.ConvertToColor();
        private ColorTypeEnum _eFillColor;
        public ColorTypeEnum eFillColor
        {
            get => _eFillColor;
            set
            {
                _eFillColor = value;
                renderShapeChanged = true;
            }
        }
        /// <summary>
        /// Looked up by enum key in MarkupHelper.opacityValues. The fill colour and this value
        /// together feed FillColorBGRA and GetVimFill.
        /// </summary>
        public float opacity => MarkupHelper.opacityValues[eOpacity];
        private OpacityTypeEnum _eOpacity;

        public OpacityTypeEnum eOpacity
        {
            get => _eOpacity;
            set
            {
                _eOpacity = value;
                renderShapeChanged = true;
            }
        }
        
        private float _arrowSize = 1f;
        public float arrowSize
        {
            get => _arrowSize;
            set
            {
                _arrowSize = value;
                renderShapeChanged = true;
            }
        }

        private ArrowheadTypeEnum _eArrowStart;
        public ArrowheadTypeEnum eArrowStart
        {
            get => _eArrowStart;
            set
            {
                _eArrowStart = value;
                renderShapeChanged = true;
            }
        }
        
        private ArrowheadTypeEnum _eArrowEnd = ArrowheadTypeEnum.Type2;
        public ArrowheadTypeEnum eArrowEnd
        {
            get => _eArrowEnd;
            set
            {
                _eArrowEnd = value;
                renderShapeChanged = true;
            }
        }
        
        private TextStyleEnum _eTextStyle;
        public TextStyleEnum textStyle
        {
            get => _eTextStyle;
            set
            {
                _eTextStyle = value;
                renderShapeChanged = true;
            }
        }

        public virtual IRawData Convert2Raw()
        {
            var raw = aux.MarkupHelper.CreateRaw(Convert2Vim());
            raw.textEditable = CanEditText;
            raw.lineMoveable = Movable;
            return raw;
        }

        protected int FillColorBGRA()
        {
            return MarkupHelper.FillColorBGRA(fillColor, opacity);
        }

        /// <summary>
        /// With LineTypeEnum.None the stroke gets a fully transparent color and renderer type 0,
        /// but the thickness is still passed. Any other type passes its integer value minus one.
        /// </summary>
        protected void FillStrokeData(ref VectorDocumentProcessor.MarkupData data)
        {
            var st = eStrokeType;
            if (st == LineTypeEnum.None)
            {
                Color transparentColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
                data.strokeColor = transparentColor.ToIntBGRA();
                data.strokeThinkness = strokeThickness;
                data.strokeType = 0;
            }
            else
            {
                data.strokeColor = strokeColor.ToIntBGRA();
                data.strokeThinkness = strokeThickness;
                data.strokeType = (int)eStrokeType - 1;
            }
        }

        /// <summary>
        /// Enums are written to vim data as their integer values. The fill keeps the resolved
        /// opacity value, while the constructor maps fill.opacity back through Convert2OpacityEnum.
        /// </summary>
        protected vim.Marker.MarkupStroke GetVimStroke() =>
            new((int)eStrokeColor, strokeThickness, (int)eStrokeType);

        protected vim.Marker.MarkupFill GetVimFill() 
            => new vim.Marker.MarkupFill((int)eFillColor, opacity);

        protected vim.Marker.MarkupText GetVimText()
            => new(text, (int)eTextColor, textSize, MarkupHelper.Convert2VimAlignmentEnum(textAlignment));

        public abstract void UpdateRenderData(ref VectorDocumentProcessor.MarkupData data);
        public int partsCount => 1;

        /// <summary>
        /// Starts from a default MarkupData and lets the subclass fill it in place by ref.
        /// </summary>
        public List<VectorDocumentProcessor.MarkupData> GetRenderData()
        {
            var data = new VectorDocumentProcessor.MarkupData();
            UpdateRenderData(ref data);
            return new List<VectorDocumentProcessor.MarkupData> {data};
        }

        public abstract Rect GetBounds();

        /// <summary>
        /// The add, update, layer and remove operations are dispatched to the decorator with this
        /// shape as the single part.
        /// </summary>
        public bool UpdateIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            return mupView.UpdateMarkup(holder, this);
        }

        public bool ChangeMarkupLayerIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView, int layer)
        {
            return mupView.ChangeMarkupLayer(holder, this, layer);
        }
        
        public void RemoveMarkupPartsIn(IMarkupTextureHolder holder, MarkupsViewDecorator mupView)
        {
            mupView.RemoveMarkup(holder, this);
        }

        /// <summary>
        /// Returns this shape only when a subclass overrides IsTextElement to true; otherwise it
        /// returns null.
        /// </summary>
        public IVectorMarkupDrawablePart TextExtentsPart_ToUpdate()
        {
            return IsTextElement() ? this : null;
        }

        protected abstract vim.Marker.Markup Convert2Vim();
    }
}
