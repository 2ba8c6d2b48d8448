// Written for the build: the BCF 2.1 XML classes (buildingSMART BCF-XML 2.1, markup.xsd and
// visinfo.xsd) that bcf21/BCF.cs, MarkerAPI and Project.Props5.DBConnection.Hierarchy.cs use next to the ones in BCF.cs
// (Markup, ViewPoint, Comment, Direction): header files, topic, visualization info with its
// components, cameras and clipping planes. Only the members the callers use, with the schema's
// element and attribute names, so XmlSerializer reads and writes real BCF 2.1 files.
using System;
using System.Xml.Serialization;

namespace bcf21
{
    public class HeaderFile
    {
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Filename { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DateTime Date { get; set; }

        [XmlIgnore]
        public bool DateSpecified { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Reference { get; set; }

        [XmlAttribute]
        public string IfcProject { get; set; }

        [XmlAttribute]
        public string IfcSpatialStructureElement { get; set; }

        [XmlAttribute]
        public bool isExternal { get; set; } = true;
    }

    public class Topic
    {
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Title { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Priority { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int Index { get; set; }

        [XmlIgnore]
        public bool IndexSpecified { get; set; }

        [XmlElement("Labels", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string[] Labels { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DateTime CreationDate { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string CreationAuthor { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DateTime ModifiedDate { get; set; }

        [XmlIgnore]
        public bool ModifiedDateSpecified { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ModifiedAuthor { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DateTime DueDate { get; set; }

        [XmlIgnore]
        public bool DueDateSpecified { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string AssignedTo { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Stage { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Description { get; set; }

        [XmlAttribute]
        public string Guid { get; set; }

        [XmlAttribute]
        public string TopicType { get; set; }

        [XmlAttribute]
        public string TopicStatus { get; set; }
    }

    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class OrthogonalCamera
    {
        public Point CameraViewPoint { get; set; }
        public Direction CameraDirection { get; set; }
        public Direction CameraUpVector { get; set; }
        public double ViewToWorldScale { get; set; }
    }

    public class PerspectiveCamera
    {
        public Point CameraViewPoint { get; set; }
        public Direction CameraDirection { get; set; }
        public Direction CameraUpVector { get; set; }
        public double FieldOfView { get; set; }
    }

    public class ClippingPlane
    {
        public Point Location { get; set; }
        public Direction Direction { get; set; }
    }

    public class Line
    {
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
    }

    public class Component
    {
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string OriginatingSystem { get; set; }

        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string AuthoringToolId { get; set; }

        [XmlAttribute]
        public string IfcGuid { get; set; }
    }

    public class ViewSetupHints
    {
        [XmlAttribute]
        public bool SpacesVisible { get; set; }

        [XmlIgnore]
        public bool SpacesVisibleSpecified { get; set; }

        [XmlAttribute]
        public bool SpaceBoundariesVisible { get; set; }

        [XmlIgnore]
        public bool SpaceBoundariesVisibleSpecified { get; set; }

        [XmlAttribute]
        public bool OpeningsVisible { get; set; }

        [XmlIgnore]
        public bool OpeningsVisibleSpecified { get; set; }
    }

    public class ComponentVisibility
    {
        [XmlArrayItem("Component", IsNullable = false)]
        public Component[] Exceptions { get; set; }

        [XmlAttribute]
        public bool DefaultVisibility { get; set; }

        [XmlIgnore]
        public bool DefaultVisibilitySpecified { get; set; }
    }

    public class ComponentColoringColor
    {
        [XmlElement("Component")]
        public Component[] Component { get; set; }

        /// <summary>ARGB or RGB colour in hex, e.g. "FF0000".</summary>
        [XmlAttribute]
        public string Color { get; set; }
    }

    public class Components
    {
        public ViewSetupHints ViewSetupHints { get; set; }

        [XmlArrayItem("Component", IsNullable = false)]
        public Component[] Selection { get; set; }

        public ComponentVisibility Visibility { get; set; }

        [XmlArrayItem("Color", IsNullable = false)]
        public ComponentColoringColor[] Coloring { get; set; }

        /// <summary>Nothing selected or coloured, everything visible, spaces shown (as the BCF 2.1 GetEnvFromMarker starts).</summary>
        public static Components Default => new Components
        {
            ViewSetupHints = new ViewSetupHints { SpacesVisible = true, SpacesVisibleSpecified = true, SpaceBoundariesVisibleSpecified = true, OpeningsVisibleSpecified = true },
            Selection = new Component[0],
            Visibility = new ComponentVisibility { DefaultVisibility = true, DefaultVisibilitySpecified = true, Exceptions = new Component[0] },
            Coloring = new ComponentColoringColor[0],
        };
    }

    public class VisualizationInfoBitmap
    {
        public BitmapFormat Bitmap { get; set; }
        public string Reference { get; set; }
        public Point Location { get; set; }
        public Direction Normal { get; set; }
        public Direction Up { get; set; }
        public double Height { get; set; }
    }

    [XmlRoot(Namespace = "", IsNullable = false)]
    public class VisualizationInfo
    {
        public Components Components { get; set; }

        public OrthogonalCamera OrthogonalCamera { get; set; }

        public PerspectiveCamera PerspectiveCamera { get; set; }

        [XmlArrayItem("Line", IsNullable = false)]
        public Line[] Lines { get; set; }

        [XmlArrayItem("ClippingPlane", IsNullable = false)]
        public ClippingPlane[] ClippingPlanes { get; set; }

        [XmlElement("Bitmap")]
        public VisualizationInfoBitmap[] Bitmap { get; set; }

        [XmlAttribute]
        public string Guid { get; set; }
    }
}
