/*
 * Holds the drawing traits that AutoCAD sets while an entity draws itself, and forwards the ones
 * the export needs into the EvvirelViewGeometry it was built with. The Color, Layer, Material,
 * Mapper and TrueColor setters write into that geometry's public fields. The geometry's primitive
 * methods read those fields when they emit, so a trait only affects primitives emitted after it
 * was set. Other traits are kept locally and returned by their getters. A few getters answer fixed
 * or shared values instead of the stored one.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    internal class EvvirelSubVEntityTraits : SubEntityTraits
    {
        /// <summary>
        /// Target for the forwarded traits; the forwarding setters dereference it, so they throw if
        /// it was constructed with null.
        /// </summary>
        public EvvirelViewGeometry m_geometry;

        short color;

        int drawFlags;

        Fill fill;

        FillType fillType;

        ObjectId layerId;

        ObjectId lineType;

        double lineTypeScale;

        LineWeight lineWeight;



        ObjectId material;

        PlotStyleDescriptor plotStyleDescriptor;

        bool sectionable;

        bool selectionOnlyGeometry;

        IntPtr markerId;

        ShadowFlags shadowFlags;

        double thickness;

        Transparency transparency;

        EntityColor trueColor;

        ObjectId visualStyle;


        public EvvirelSubVEntityTraits(EvvirelViewGeometry geometry)
        {
            this.m_geometry = geometry;
        }
        public override short Color
        {
            get
            {
                return color;
            }

            set
            {
                color = value;
                // Keeps the existing block reference color when its color method is ByColor;
                // otherwise, including when m_Color is null, replaces it with the ACI index just
                // set. Example: with blockRef_color ByLayer, setting Color to 3 gives a new TColor
                // for ACI 3, while a ByColor value survives unchanged.
                m_geometry.blockRef_color = (m_geometry.blockRef_color.m_Color?.ColorMethod == ColorMethod.ByColor) ? m_geometry.blockRef_color : new TColor(Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, value));
            }
        }



        public override int DrawFlags
        {
            get
            {
                return drawFlags;
            }

            set
            {
                drawFlags = value;
            }
        }

        public override Fill Fill
        {
            get
            {
                return fill;
            }

            set
            {
                fill = value;
            }
        }

        public override FillType FillType
        {
            get
            {
                return fillType;
            }

            set
            {
                fillType = value;
            }
        }

        public override ObjectId Layer
        {
            get
            {
                return layerId;
            }

            set
            {
                layerId = value;
                // Forwarded so the geometry's Draw recolors block children by this layer and its
                // polygon, polyline and surface material descriptors carry it.
                m_geometry.layerId = value;
            }
        }

        public override ObjectId LineType
        {
            get
            {
                return lineType;
            }

            set
            {
                lineType = value;
            }
        }

        public override double LineTypeScale
        {
            get
            {
                return lineTypeScale;
            }

            set
            {
                lineTypeScale = value;
            }
        }

        public override LineWeight LineWeight
        {
            get
            {
                return lineWeight;
            }

            set
            {
                lineWeight = value;
            }
        }

        public override Mapper Mapper
        {
            get
            {
                return null;
            }

            set
            {
                // Only the mapper's transform is kept, as the geometry's TextureTransform; a null
                // mapper resets it to identity. That transform is part of the key the geometry
                // uses to look up textured materials.
                m_geometry.TextureTransform = value == null ? Matrix3d.Identity : value.Transform;
            }
        }

        public override ObjectId Material
        {
            get
            {
                return material;
            }

            set
            {
                material = value;
                // The geometry's GetMaterial checks this id: a non-null id, with render appearance
                // enabled, switches material lookup to the textured cache.
                m_geometry.m_acad_current_matId = value;
            }
        }

        public override PlotStyleDescriptor PlotStyleDescriptor
        {
            get
            {
                return plotStyleDescriptor;
            }

            set
            {
                plotStyleDescriptor = value;
            }
        }

        public override bool Sectionable
        {
            get
            {
                return sectionable;
            }

            set
            {
                sectionable = value;
            }
        }

        public override bool SelectionOnlyGeometry
        {
            get
            {
                // Reports true to callers whatever was last set.
                return true;
            }

            set
            {
                selectionOnlyGeometry = value;
            }
        }

        public override void SetSelectionMarker(IntPtr mrkrId)
        {
            markerId = mrkrId;
        }

        public override ShadowFlags ShadowFlags
        {
            get
            {
                return shadowFlags;
            }

            set
            {
                shadowFlags = value;
            }
        }

        public override double Thickness
        {
            get
            {
                return thickness;
            }

            set
            {
                thickness = value;
            }
        }

        public override Transparency Transparency
        {
            get
            {
                return transparency;
            }

            set
            {
                transparency = value;
            }
        }

        public override EntityColor TrueColor
        {
            get
            {
                return trueColor;
            }

            set
            {
                // Passed to the geometry as its nullable true color, which Polygon, Polyline and
                // GetMaterial include in the MaterialDesc they build.
                m_geometry.true_color = value;
                trueColor = value;
            }
        }

        public override ObjectId VisualStyle
        {
            get
            {
                // Answers with the export-wide Export.VisualStyleId rather than the value set
                // below, so every primitive sees the same visual style.
                return Export.VisualStyleId;
            }

            set
            {
                visualStyle = value;
            }
        }
    }
}
