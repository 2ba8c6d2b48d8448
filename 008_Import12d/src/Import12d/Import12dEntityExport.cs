/*
 * Turns parsed 12d XML nodes into entities and attributes in an EntityStorage. A caller opens an
 * entity with StartEntity, which gets an id from the base export, picks an attribute reader by
 * element type, and pushes a path item onto an optional id generator. DoneEntity closes the entity
 * and pops that item, so the two calls must be paired and nested like the XML. Each reader sets a
 * display name and sends "attributes" subtrees to the recursive Export12DAttributes, which builds
 * slash-separated category paths from a stack of group names. Project-level header and comment
 * values are added separately through the nested attributes exporter.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml;
using vim;
using vimexp;
using ralveto.db;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace Import12d
{
    public sealed class Import12dEntityExport : EntityExport
    {
        /// <summary>
        /// Created from the same storage in the constructor; every use goes through ?. so a null
        /// generator just skips the path tracking.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;

        /// <summary>
        /// Constructs a new instance of <see cref="Import12dEntityExport"/> with the specified <see cref="EntityStorage"/> instance.
        /// </summary>
        /// <param name="storage">The EntityStorage instance to use for this export.</param>
        public Import12dEntityExport(EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }
        /// <summary>
        /// Creates a new instance of the <see cref="Import12dEntityExport"/> automatically selecting appropriate type.
        /// </summary>
        /// <param name="storage">The EntityStorage instance to use for this export.</param>
        /// <returns>A new instance of <see cref="Import12dEntityExport"/>.</returns>
        public static Import12dEntityExport Create(EntityStorage storage)
        {
            return new Import12dEntityExport(storage);
        }
        /// <summary>
        /// Fits the 12d project header into the shared attribute-export flow: it keeps the XML
        /// document and, when the base class asks for format-specific attributes, forwards the
        /// document and item id to ExportProjectAttributes.
        /// </summary>
        class Model12dAttributesExporter : ImportedModelAttributesExporter
        {
            private XmlDocument Xdoc { get; }

            public Model12dAttributesExporter(string filePath, ExportParams exportParams, XmlDocument xdoc)
              : base(filePath, exportParams)
            {
                Xdoc = xdoc;
            }

            /// <summary>
            /// The cast assumes the export passed in is an Import12dEntityExport; any other
            /// EntityExport type throws InvalidCastException here.
            /// </summary>
            protected override void ExportSpecificAttributes(EntityExport entityExport, int itemId)
            {
                ((Import12dEntityExport)entityExport).ExportProjectAttributes(itemId, Xdoc);
            }
        }
        public static IModelAttributesExporter CreateModelAttributesExporter(string filePath, ExportParams exportParams, XmlDocument xdoc) => new Model12dAttributesExporter(filePath, exportParams, xdoc);

        // Some dummy elements that should not be exported in Storage
        private bool shoulExported(XmlNode node)
        {
            if (node.Name == "trimesh_3d")
                return false;
            if (node.ChildNodes.Count == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Adds each child of the first xml12d:application element as a property in the "File
        /// Header" group, then each child of the first xml12d:comments element in the "comments"
        /// group, using the child's tag name and inner text. The "//" XPath searches the whole
        /// document through the Export.ns namespace manager; a missing element adds nothing.
        /// </summary>
        public void ExportProjectAttributes(int item_id, XmlDocument xDoc)
        {
            var root = xDoc.DocumentElement;
            var propGroup = "File Header";
            var ns = Export.ns;
            var application_el = root.SelectSingleNode("//xml12d:application", ns);
            if (application_el != null)
                foreach (XmlNode child in application_el)
                {
                    AddGroupProperty(child.Name, child.InnerText, propGroup, item_id);
                }
            propGroup = "comments";
            var fileProp = root.SelectSingleNode("//xml12d:comments", ns);
            if (fileProp != null)
                foreach (XmlNode child in fileProp)
                {
                    AddGroupProperty(child.Name, child.InnerText, propGroup, item_id);
                }
        }

        // ----------------------------------------------------------------------------------------
        public string ExportEntityModelAttributes(int item_id, XmlNode item, out string name)
        {
            // The name defaults to the tag name and is replaced by each "name" child's text, so
            // with several the last wins. Other children become ungrouped properties only when
            // their first child is a text node, which skips elements holding nested markup. Always
            // returns null.
            name = item.Name;
            string code = null;
            foreach (XmlNode child in item.ChildNodes)
            {
                if (child.Name == "name")
                {
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, child.InnerText);
                    name = child.InnerText;
                }
                else if (child.Name == "attributes")
                {
                    var groups = new GroupNameBuilder();
                    groups.Push(child.Name);
                    Export12DAttributes(child, groups, item_id, ref code);
                }
                else if (child.FirstChild?.NodeType == XmlNodeType.Text)
                {
                    AddGroupProperty(child.Name, child.InnerText, null, item_id);
                }
            }
            return null;
        }
        private void ExportStringSuperAttributes(int item_id, XmlNode node, out string name, ref string uuid, XML12d_ElementType element_type)
        {
            name = node.Name;
            // Stores the enum member name as the type, e.g. "StringSuper" or "StringDrainage".
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, element_type.ToString());
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == "name")
                {
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, child.InnerText);
                    name = child.InnerText;
                }
                else if (child.Name == "attributes")
                {
                    var groups = new GroupNameBuilder();
                    groups.Push(child.Name);
                    Export12DAttributes(child, groups, item_id, ref uuid);
                }
                else if (child.Name == "point_data") // add quoted point vertex ids
                {
                    // Collects the double-quoted tokens of the text, quotes included, joined by ",
                    // ". For 1 "a" "b" the first pass finds quotes at 2 and 4 and takes "a"; left
                    // moves to 5, the next pass finds 6 and 8 and appends to give "a", "b"; left
                    // becomes 9, equal to the length, and the loop ends. The result is stored as
                    // "Point data" in the "Vertex Ids" group.
                    string ptsdb = "";
                    int left = 0;
                    int right = 0;
                    while (true)
                    {
                        left = child.InnerText.IndexOf('"', left);
                        right = child.InnerText.IndexOf('"', left + 1);
                        if ((left <= 0) || ((left + (right - left)) > child.InnerText.Length))
                            break;
                        ptsdb = ptsdb.Length == 0 ? child.InnerText.Substring(left, right - left + 1) : ptsdb + ", " + child.InnerText.Substring(left, right - left + 1);
                        left = right + 1;
                        if (left >= child.InnerText.Length)
                            break;
                    }
                    AddGroupProperty("Point data", ptsdb, "Vertex Ids", item_id);
                }
            }
        }
        /// <summary>
        /// Walks one attributes container; elements without children are skipped, and tags other
        /// than group, text, integer, uid and real are ignored. Each leaf holds its attribute name
        /// as first child and its value as last child.
        /// </summary>
        private void Export12DAttributes(XmlNode node, GroupNameBuilder groups, int item_id, ref string uuid)
        {
            foreach (XmlNode child in node)
            {
                if (!child.HasChildNodes)
                    continue;
                switch (child.Name)
                {
                    // A group's first child is its name and the next sibling holds its members;
                    // the name is pushed for the recursive call and popped afterwards so later
                    // siblings get the outer path again.
                    case "group":
                        groups.Push(child.FirstChild.InnerText);
                        Export12DAttributes(child.FirstChild.NextSibling, groups, item_id, ref uuid);
                        groups.Pop();
                        break;
                    case "text":
                        AddGroupProperty(child.FirstChild.InnerText, child.LastChild.InnerText, groups.PathGenerate(), item_id);
                        // The match ignores case, so IfcGlobalId or IFCGLOBALID also set uuid; a
                        // later match overwrites an earlier one, and the caller hands the final
                        // value to the id generator.
                        if (child.FirstChild.InnerText.ToLower() == "ifcglobalid")
                            uuid = child.LastChild.InnerText;
                        break;
                    case "integer":
                    case "uid":
                        // Text that is not an Int32 integer, including values beyond its range, is
                        // dropped without an attribute; accepted values are widened to long and
                        // stored as Int64.
                        if (!int.TryParse(child.LastChild.InnerText, out int intvalue))
                            break;
                        long l = intvalue;
                        var temp = storage.TempAttrib;
                        // The category path goes in category_display_name and the attribute name
                        // in display_name, while category_name and name are set to default.
                        temp.category_display_name = groups.PathGenerate();
                        temp.value_type = (int)AttribBase.ValueType.Int64;
                        temp.category_name = default;
                        temp.name = default;
                        temp.display_name = child.FirstChild.InnerText;
                        storage.AddAttribute(item_id, temp, l);
                        break;
                    case "real":
                        // Commas become dots before invariant parsing, so "12,5" is stored as
                        // 12.5; text that still fails to parse adds nothing.
                        if (!double.TryParse(child.LastChild.InnerText.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var realvalue))
                            break;
                        var temp2 = storage.TempAttrib;
                        temp2.category_display_name = groups.PathGenerate();
                        temp2.value_type = (int)AttribBase.ValueType.Double;
                        temp2.category_name = default;
                        temp2.name = default;
                        temp2.display_name = child.FirstChild.InnerText;
                        storage.AddAttribute(item_id, temp2, realvalue);
                        break;
                }
            }
        }
        /// <summary>
        /// Like the model reader, but falls back to the tag name as the name attribute when no
        /// "name" child exists; a "name" child counts even with empty text. Any ifcglobalid text
        /// attribute flows back to StartEntity through uuid.
        /// </summary>
        private void ExportPrimitiveAttributes(int item_id, XmlNode item, out string name, ref string uuid)
        {
            name = item.Name;
            var bHaveName = false;
            foreach (XmlNode child in item.ChildNodes)
            {
                if (child.Name == "name")
                {
                    bHaveName = true;
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, child.InnerText);
                    name = child.InnerText;
                }
                else if (child.Name == "attributes")
                {
                    var groups = new GroupNameBuilder();
                    groups.Push(child.Name);
                    Export12DAttributes(child, groups, item_id, ref uuid);
                }
            }
            if (!bHaveName)
            {
                storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, item.Name);
                name = item.Name;
            }
        }
        /// <summary>
        /// Export Geometry Attributes
        /// </summary>
        /// <param name="item_id">Id of the entity representing the geometry element in the storage</param>
        /// <param name="item">XmlNode element containing the geometry information</param>
        /// <param name="name">Name of the element, or the node name when it has none</param>
        /// <returns>always null</returns>
        public string ExportGeometryAttributes(int item_id, XmlNode item, out string name)
        {
            name = item.Name;
            string propGroup = "info";
            string uuid = null;
            bool bHaveName = false;
            storage.AddAttribute(item_id, EntityAttributes.NwTypeAttrib, item.Name);
            foreach (XmlNode child in item.ChildNodes)
            {
                // Unlike the other readers, an empty name element is ignored here, so the tag name
                // is used instead.
                if ((child.Name == "name") && !string.IsNullOrEmpty(child.InnerText))
                {
                    storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, child.InnerText);
                    name = child.InnerText;
                    bHaveName = true;
                    continue;
                }

                // Only children of "info" whose first child is a text node are added, under the
                // "info" group.
                if (child.Name == propGroup)
                {
                    foreach (XmlNode att in child.ChildNodes)
                    {
                        if (att.FirstChild?.NodeType == XmlNodeType.Text)
                            AddGroupProperty(att.Name, att.InnerText, propGroup, item_id);
                    }
                    continue;
                }
                if (child.Name == "attributes")
                {
                    var groups = new GroupNameBuilder();
                    groups.Push(child.Name);
                    Export12DAttributes(child, groups, item_id, ref uuid);
                }
            }
            // With no usable name child, name still holds the tag name, which becomes the name
            // attribute.
            if (!bHaveName)
                storage.AddAttribute(item_id, EntityAttributes.NwNameAttrib, name);
            return null;
        }
        /// <summary>
        /// The id comes from the base StartEntity(). uuid is filled only by the Primitive and
        /// string readers, since the Model and Geometry readers keep their own locals, so for those
        /// and for unlisted types the generator receives null; name also stays null for unlisted
        /// types.
        /// </summary>
        public int StartEntity(XmlNode item, XML12d_ElementType element_type)
        {
            int item_id = StartEntity();
            string uuid = null; // helper value for IFC GlobalID
            string name = null;
            switch (element_type)
            {
                case XML12d_ElementType.Model:
                    ExportEntityModelAttributes(item_id, item, out name);
                    break;
                case XML12d_ElementType.Primitive:
                    ExportPrimitiveAttributes(item_id, item, out name, ref uuid);
                    break;
                case XML12d_ElementType.StringSuper:
                case XML12d_ElementType.StringDrainage:
                    ExportStringSuperAttributes(item_id, item, out name, ref uuid, element_type);
                    break;
                case XML12d_ElementType.Geometry:
                    ExportGeometryAttributes(item_id, item, out name);
                    break;
            }
            // Must be matched by a later DoneEntity call, which pops this path item.
            _evvirelIdGenerator?.PushPathItemFor(item_id, uuid, element_type, name);
            return item_id;
        }
        /// <summary>
        /// Hides rather than overrides the base method, so only calls made through an
        /// Import12dEntityExport reference pop the generator's path item; the entity is closed
        /// before the pop.
        /// </summary>
        public new void DoneEntity()
        {
            base.DoneEntity();
            _evvirelIdGenerator?.PopPathItem();
        }

        /// <summary>
        /// A stack enumerates top first, so PathGenerate reverses it to list outer groups first,
        /// each followed by "/": pushing "attributes" then "Pipe" gives "attributes/Pipe/", and an
        /// empty stack gives "".
        /// </summary>
        private class GroupNameBuilder : Stack<String>
        {
            public string PathGenerate()
            {
                string res = "";
                foreach (string s in this.Reverse())
                    res = res + s + '/';
                return res;
            }
        }
    }
}
