// Written for the build: the BCF 3.0 XML classes (buildingSMART BCF-XML 3.0, markup.xsd,
// visinfo.xsd, version.xsd) that bcf/BCF.cs and MarkerAPI use: markup with header and topic (the
// topic holds the comments and viewpoints in 3.0), visualization info with components, cameras
// and clipping planes, and the version file. The constructors taking a bcf21 object carry a
// BCF 2.1 file over into the 3.0 shape, which is how bcf.Folder reads 2.1 archives.
using System;
using System.Linq;
using System.Xml.Serialization;

namespace bcf30
{
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class Version
    {
        [XmlAttribute]
        public string VersionId { get; set; }
    }

    public class File
    {
        public string Filename { get; set; }
        public DateTime Date { get; set; }
        [XmlIgnore]
        public bool DateSpecified { get; set; }
        public string Reference { get; set; }
        [XmlAttribute]
        public string IfcProject { get; set; }
        [XmlAttribute]
        public string IfcSpatialStructureElement { get; set; }
        [XmlAttribute]
        public bool IsExternal { get; set; } = true;

        public File() { }

        public File(bcf21.HeaderFile f)
        {
            Filename = f.Filename;
            Date = f.Date;
            DateSpecified = f.DateSpecified;
            Reference = f.Reference;
            IfcProject = f.IfcProject;
            IfcSpatialStructureElement = f.IfcSpatialStructureElement;
            IsExternal = f.isExternal;
        }
    }

    public class Header
    {
        [XmlArrayItem("File", IsNullable = false)]
        public File[] Files { get; set; }
    }

    public class CommentViewpoint
    {
        [XmlAttribute]
        public string Guid { get; set; }
    }

    public class Comment
    {
        public DateTime Date { get; set; }
        public string Author { get; set; }
        [XmlElement("Comment")]
        public string Comment1 { get; set; }
        public CommentViewpoint Viewpoint { get; set; }
        public DateTime ModifiedDate { get; set; }
        [XmlIgnore]
        public bool ModifiedDateSpecified { get; set; }
        public string ModifiedAuthor { get; set; }
        [XmlAttribute]
        public string Guid { get; set; }

        public Comment() { }

        public Comment(bcf21.Comment c)
        {
            Date = c.Date;
            Author = c.Author;
            Comment1 = c.Comment1;
            Viewpoint = c.Viewpoint == null ? null : new CommentViewpoint { Guid = c.Viewpoint.Guid };
            ModifiedDate = c.ModifiedDate;
            ModifiedDateSpecified = c.ModifiedDateSpecified;
            ModifiedAuthor = c.ModifiedAuthor;
            Guid = c.Guid;
        }
    }

    public class ViewPoint
    {
        public string Viewpoint { get; set; }
        public string Snapshot { get; set; }
        public int Index { get; set; }
        [XmlIgnore]
        public bool IndexSpecified { get; set; }
        [XmlAttribute]
        public string Guid { get; set; }

        public ViewPoint() { }

        public ViewPoint(bcf21.ViewPoint v)
        {
            Viewpoint = v.Viewpoint;
            Snapshot = v.Snapshot;
            Index = v.Index;
            IndexSpecified = v.IndexSpecified;
            Guid = v.Guid;
        }
    }

    public class Topic
    {
        public string Title { get; set; }
        public string Priority { get; set; }
        public int Index { get; set; }
        [XmlIgnore]
        public bool IndexSpecified { get; set; }
        [XmlArrayItem("Label", IsNullable = false)]
        public string[] Labels { get; set; }
        public DateTime CreationDate { get; set; }
        public string CreationAuthor { get; set; }
        public DateTime ModifiedDate { get; set; }
        [XmlIgnore]
        public bool ModifiedDateSpecified { get; set; }
        public string ModifiedAuthor { get; set; }
        public DateTime DueDate { get; set; }
        [XmlIgnore]
        public bool DueDateSpecified { get; set; }
        public string AssignedTo { get; set; }
        public string Stage { get; set; }
        public string Description { get; set; }
        [XmlArrayItem("Comment", IsNullable = false)]
        public Comment[] Comments { get; set; }
        [XmlArrayItem("ViewPoint", IsNullable = false)]
        public ViewPoint[] Viewpoints { get; set; }
        [XmlAttribute]
        public string Guid { get; set; }
        [XmlAttribute]
        public string ServerAssignedId { get; set; }
        [XmlAttribute]
        public string TopicType { get; set; }
        [XmlAttribute]
        public string TopicStatus { get; set; }
    }

    [XmlRoot(Namespace = "", IsNullable = false)]
    public class Markup
    {
        public Header Header { get; set; }
        public Topic Topic { get; set; }

        public Markup() { }

        /// <summary>A 2.1 markup in the 3.0 shape: its comments and viewpoints move into the topic.</summary>
        public Markup(bcf21.Markup m)
        {
            if (m.Header != null)
                Header = new Header { Files = m.Header.Select(f => new File(f)).ToArray() };
            var t = m.Topic;
            if (t != null)
            {
                Topic = new Topic
                {
                    Title = t.Title,
                    Priority = t.Priority,
                    Index = t.Index,
                    IndexSpecified = t.IndexSpecified,
                    Labels = t.Labels,
                    CreationDate = t.CreationDate,
                    CreationAuthor = t.CreationAuthor,
                    ModifiedDate = t.ModifiedDate,
                    ModifiedDateSpecified = t.ModifiedDateSpecified,
                    ModifiedAuthor = t.ModifiedAuthor,
                    DueDate = t.DueDate,
                    DueDateSpecified = t.DueDateSpecified,
                    AssignedTo = t.AssignedTo,
                    Stage = t.Stage,
                    Description = t.Description,
                    Guid = t.Guid,
                    TopicType = t.TopicType,
                    TopicStatus = t.TopicStatus,
                    Comments = m.Comment?.Select(c => new Comment(c)).ToArray(),
                    Viewpoints = m.Viewpoints?.Select(v => new ViewPoint(v)).ToArray(),
                };
            }
        }
    }

    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point() { }
        public Point(bcf21.Point p) { X = p.X; Y = p.Y; Z = p.Z; }
    }

    public class Direction
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Direction() { }
        public Direction(bcf21.Direction d) { X = d.X; Y = d.Y; Z = d.Z; }

        public Direction Normalise()
        {
            double l = Math.Sqrt((X * X) + (Y * Y) + (Z * Z));
            X /= l;
            Y /= l;
            Z /= l;
            return this;
        }
    }

    public class OrthogonalCamera
    {
        public Point CameraViewPoint { get; set; }
        public Direction CameraDirection { get; set; }
        public Direction CameraUpVector { get; set; }
        public double ViewToWorldScale { get; set; }
        public double AspectRatio { get; set; }
    }

    public class PerspectiveCamera
    {
        public Point CameraViewPoint { get; set; }
        public Direction CameraDirection { get; set; }
        public Direction CameraUpVector { get; set; }
        public double FieldOfView { get; set; }
        public double AspectRatio { get; set; }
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
        public string OriginatingSystem { get; set; }
        public string AuthoringToolId { get; set; }
        [XmlAttribute]
        public string IfcGuid { get; set; }

        public Component() { }
        public Component(bcf21.Component c) { OriginatingSystem = c.OriginatingSystem; AuthoringToolId = c.AuthoringToolId; IfcGuid = c.IfcGuid; }
    }

    public class ViewSetupHints
    {
        [XmlAttribute]
        public bool SpacesVisible { get; set; }
        [XmlAttribute]
        public bool SpaceBoundariesVisible { get; set; }
        [XmlAttribute]
        public bool OpeningsVisible { get; set; }
    }

    public class ComponentVisibility
    {
        public ViewSetupHints ViewSetupHints { get; set; }
        [XmlArrayItem("Component", IsNullable = false)]
        public Component[] Exceptions { get; set; }
        [XmlAttribute]
        public bool DefaultVisibility { get; set; }
    }

    public class ComponentColoringColor
    {
        [XmlArrayItem("Component", IsNullable = false)]
        public Component[] Components { get; set; }
        [XmlAttribute]
        public string Color { get; set; }
    }

    public class Components
    {
        [XmlArrayItem("Component", IsNullable = false)]
        public Component[] Selection { get; set; }
        public ComponentVisibility Visibility { get; set; }
        [XmlArrayItem("Color", IsNullable = false)]
        public ComponentColoringColor[] Coloring { get; set; }

        /// <summary>Nothing selected or coloured, everything visible, spaces shown.</summary>
        public static Components Default => new Components
        {
            Selection = new Component[0],
            Visibility = new ComponentVisibility
            {
                DefaultVisibility = true,
                Exceptions = new Component[0],
                ViewSetupHints = new ViewSetupHints { SpacesVisible = true },
            },
            Coloring = new ComponentColoringColor[0],
        };

        public Components() { }

        public Components(bcf21.Components c)
        {
            Selection = c.Selection?.Select(x => new Component(x)).ToArray();
            if (c.Visibility != null || c.ViewSetupHints != null)
            {
                Visibility = new ComponentVisibility
                {
                    DefaultVisibility = c.Visibility == null || !c.Visibility.DefaultVisibilitySpecified || c.Visibility.DefaultVisibility,
                    Exceptions = c.Visibility?.Exceptions?.Select(x => new Component(x)).ToArray(),
                    ViewSetupHints = c.ViewSetupHints == null ? null : new ViewSetupHints
                    {
                        SpacesVisible = c.ViewSetupHints.SpacesVisible,
                        SpaceBoundariesVisible = c.ViewSetupHints.SpaceBoundariesVisible,
                        OpeningsVisible = c.ViewSetupHints.OpeningsVisible,
                    },
                };
            }
            Coloring = c.Coloring?.Select(x => new ComponentColoringColor
            {
                Color = x.Color,
                Components = x.Component?.Select(y => new Component(y)).ToArray(),
            }).ToArray();
        }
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
        [XmlAttribute]
        public string Guid { get; set; }

        /// <summary>The same camera as <see cref="OrthogonalCamera"/>, under the name MarkerAPI uses.</summary>
        [XmlIgnore]
        public OrthogonalCamera orthogonalCamera { get => OrthogonalCamera; set => OrthogonalCamera = value; }

        /// <summary>The same camera as <see cref="PerspectiveCamera"/>, under the name MarkerAPI uses.</summary>
        [XmlIgnore]
        public PerspectiveCamera perspectiveCamera { get => PerspectiveCamera; set => PerspectiveCamera = value; }

        /// <summary>True when the viewpoint selects at least one component.</summary>
        [XmlIgnore]
        public bool SelectionSpecified => (Components?.Selection?.Length ?? 0) > 0;

        public VisualizationInfo() { }

        public VisualizationInfo(bcf21.VisualizationInfo v)
        {
            Guid = v.Guid;
            Components = v.Components == null ? null : new Components(v.Components);
            if (v.OrthogonalCamera != null)
                OrthogonalCamera = new OrthogonalCamera
                {
                    CameraViewPoint = v.OrthogonalCamera.CameraViewPoint == null ? null : new Point(v.OrthogonalCamera.CameraViewPoint),
                    CameraDirection = v.OrthogonalCamera.CameraDirection == null ? null : new Direction(v.OrthogonalCamera.CameraDirection),
                    CameraUpVector = v.OrthogonalCamera.CameraUpVector == null ? null : new Direction(v.OrthogonalCamera.CameraUpVector),
                    ViewToWorldScale = v.OrthogonalCamera.ViewToWorldScale,
                    AspectRatio = 1.0,
                };
            if (v.PerspectiveCamera != null)
                PerspectiveCamera = new PerspectiveCamera
                {
                    CameraViewPoint = v.PerspectiveCamera.CameraViewPoint == null ? null : new Point(v.PerspectiveCamera.CameraViewPoint),
                    CameraDirection = v.PerspectiveCamera.CameraDirection == null ? null : new Direction(v.PerspectiveCamera.CameraDirection),
                    CameraUpVector = v.PerspectiveCamera.CameraUpVector == null ? null : new Direction(v.PerspectiveCamera.CameraUpVector),
                    FieldOfView = v.PerspectiveCamera.FieldOfView,
                    AspectRatio = 1.0,
                };
            Lines = v.Lines?.Select(l => new Line
            {
                StartPoint = l.StartPoint == null ? null : new Point(l.StartPoint),
                EndPoint = l.EndPoint == null ? null : new Point(l.EndPoint),
            }).ToArray();
            ClippingPlanes = v.ClippingPlanes?.Select(p => new ClippingPlane
            {
                Location = p.Location == null ? null : new Point(p.Location),
                Direction = p.Direction == null ? null : new Direction(p.Direction),
            }).ToArray();
        }
    }
}
