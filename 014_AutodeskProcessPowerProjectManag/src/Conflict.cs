/*
 * Models merge conflicts as a tree and turns that tree into a display tree for selecting what to
 * resolve. The base Conflict keeps its children in ChildConflicts, and the subclasses add typed
 * child lists for attributes, columns, acq items, tag formats, styles and picklists. Three
 * recursive operations walk every branch: ToDisplay builds ConflictDisplay nodes from localized
 * format strings and filters them by selection and fixed state, SelectWithChildren selects a whole
 * subtree, and RemoveFixedConflicts prunes fixed nodes and clears the selection of the rest. The
 * subclasses compute Fixed from BaseConflict.Resolved and from their children, so pruning and
 * display both depend on the state of the whole subtree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.DataObjects.Synchronization;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class Conflict
    {
        /// <summary>
        /// Backing field for Selected. Being internal, code in the assembly can write it directly
        /// and so skip the Fatal guard in the setter. That guard reads Type at the moment of
        /// assignment, so setting Selected before Type becomes Fatal leaves the value in place.
        /// </summary>
        internal bool _selected = false;

        /// <summary>
        /// Determined by the conflict type for Conflict Description
        /// </summary>
        public ConflictType Type { get; set; }

        /// <summary>
        /// Conflict Name for Conflict Description
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Must be able to select and deselect item. Fatal errors cannot be de-selected because they cannot be applied.
        /// </summary>
        public bool Selected { get { return _selected; } set { if (Type != ConflictType.Fatal) _selected = value; } }

        /// <summary>
        /// If the item has already been completed before due to another step
        /// </summary>
        public virtual bool Fixed { get; set; }

        /// <summary>
        /// The reference to the conflict within the Autodesk.ProcessPower.DataObjects.Synchronization library. 
        /// The synchronization library will set this to Resolved if the user has fixed the conflict via the UI.
        /// </summary>
        public PnPSyncMetadataConflict BaseConflict { get; set; }

        /// <summary>
        /// Conflicts of the lower layer hierarchically.
        /// </summary>
        public Dictionary<string, Conflict> ChildConflicts { get; set; }

        /// <summary>
        /// Tells whether this is a file or project conflict.
        /// </summary>
        public ConflictCategory Category { get; set; }

        /// <summary>
        /// If conflict Type is fatal this is the error to be shown.
        /// </summary>
        public FatalError Error { get; set; }


        /// <summary>
        /// Creates a simple tree view description for Conflicts so the user can select which conflicts to resolve.
        /// </summary>
        public virtual ConflictDisplay ToDisplay( bool bChildren, bool bSelected, bool bNotFixed )
        {
            // Both filters run before any text or children are built, so a null result hides this
            // node together with its whole subtree from the display.
            if (bSelected && !Selected)
                return null;
            if (bNotFixed && Fixed)
                return null;

            string STR_UPDATE = string.Empty;
            string STR_OBJECT = string.Empty;
            // Modify and NoChange share the update text. A Fatal conflict returns only its error
            // message and no children, whatever bChildren is. Any other type returns null, which
            // hides the node.
            switch (Type)
            {
                case ConflictType.Add:
                    STR_UPDATE = LocalResources.IDS_PROJECT_MERGE_ADD;
                    break;
                case ConflictType.Modify:
                case ConflictType.NoChange:
                    STR_UPDATE = LocalResources.IDS_PROJECT_MERGE_UPDATE;
                    break;
                case ConflictType.Remove:
                    STR_UPDATE = LocalResources.IDS_PROJECT_MERGE_REMOVE;
                    break;
                // A Fatal conflict with no Error has nothing to show, so it is hidden.
                case ConflictType.Fatal:
                    if (Error != null)
                        return new ConflictDisplay() { Value = Error.Message };
                    else
                        return null;
                default:
                    return null;
            }

            STR_OBJECT = string.Empty;
            // A category without a case here leaves STR_OBJECT empty, and the text is then
            // formatted with an empty object kind.
            switch (Category)
            {
                case ConflictCategory.Table:
                    // Table conflicts pick their word by runtime type. A ColumnConflict gets the
                    // column word, and any other non-attribute instance, TableConflict included,
                    // gets the class word.
                    if( this is ColumnConflict )
                        STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_COLUMN;
                    else if( this is AttributeConflict )
                        STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_ATTRIBUTE;
                    else
                        STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_CLASS;
                    break;
                case ConflictCategory.Picklist:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_PICKLIST;
                    break;
                case ConflictCategory.PicklistItem:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_PICKLIST_ITEM;
                    break;
                case ConflictCategory.Autogen:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_AUTOGEN;
                    break;
                case ConflictCategory.FileFormat:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_FILEFORMAT;
                    break;
                case ConflictCategory.ProjectCategory:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_PROJECTCATEGORY;
                    break;
                case ConflictCategory.DrawingCategory:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_DRAWINGCATEGORY;
                    break;
                case ConflictCategory.ProjectVariable:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_PROJECTVARIABLE;
                    break;
                case ConflictCategory.TagFormat:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_TAGFORMAT;
                    break;
                case ConflictCategory.GraphicalStyle:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_GRAPHICALSTYLE;
                    break;
                case ConflictCategory.AnnotationStyle:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_ANNOTATIONSTYLE;
                    break;
                case ConflictCategory.Block:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_BLOCK;
                    break;
                case ConflictCategory.Connector:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_CONNECTOR;
                    break;
                case ConflictCategory.PainterStyle:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_PAINTERSTYLE;
                    break;
                case ConflictCategory.ColorStyle3D:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_COLORSTYLE;
                    break;
                case ConflictCategory.Report:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_REPORT;
                    break;
                case ConflictCategory.ImportExport:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_IMPORTEXPORT;
                    break;
                case ConflictCategory.Equipment:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_EQUIPMENT;
                    break;
                case ConflictCategory.AcqRule:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_ACQRULE;
                    break;
                case ConflictCategory.AcqTrigger:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_ACQTRIGGER;
                    break;
                case ConflictCategory.Spec:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_SPEC;
                    break;
                case ConflictCategory.GeneralSetting:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_SETTING;
                    break;
                case ConflictCategory.Color:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_COLOR;
                    break;
                case ConflictCategory.DataView:
                // DataView and DataViewProperty share the same data view word.
                case ConflictCategory.DataViewProperty:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_DATAVIEW;
                    break;
                case ConflictCategory.DataViewLevel:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_DATAVIEW_LEVEL;
                    break;
            }

            // Example: Type Add, Category Picklist and Name "Valves" give
            // string.Format(IDS_PROJECT_MERGE_ADD, IDS_PROJECT_MERGE_PICKLIST, "Valves").
            ConflictDisplay ret = new ConflictDisplay() { Value = string.Format( STR_UPDATE, STR_OBJECT, Name ) };

            // ColumnConflict and TableConflict call this with bChildren false, then add their own
            // typed children. That keeps this switch from walking ChildConflicts for them.
            if (bChildren)
            {
                // Categories with an empty case, and categories not listed here such as Table, add
                // no children even when ChildConflicts is populated.
                switch (Category)
                {
                    case ConflictCategory.Autogen:
                    case ConflictCategory.ProjectCategory:
                    case ConflictCategory.DrawingCategory:
                    case ConflictCategory.ProjectVariable:
                    case ConflictCategory.Block:
                        break;
                    case ConflictCategory.Picklist:
                        // Picklist conflicts skip their direct children and show the grandchildren
                        // instead. The set removes duplicates by object reference, because no
                        // Conflict type here overrides Equals or GetHashCode. Example: if two
                        // child conflicts both hold the same column conflict instance, that column
                        // is shown once.
                        if (ChildConflicts != null)
                        {
                            // The set makes sure we do not enumerate a child twice if two picklist conflicts include the same column/attributes
                            // This only occurs to unified standards where we merge the two picklists.
                            HashSet<Conflict> conflictChildren = new HashSet<Conflict>();

                            foreach (Conflict childConflict in ChildConflicts.Values)
                            {
                                if (childConflict.ChildConflicts != null)
                                {
                                    foreach (Conflict grandChildConflict in childConflict.ChildConflicts.Values)
                                    {
                                        if( !conflictChildren.Contains( grandChildConflict ) )
                                            conflictChildren.Add(grandChildConflict);
                                    }
                                }
                            }

                            foreach (Conflict conflictChild in conflictChildren)
                            {
                                // Each child is expanded with bChildren true and the same filters,
                                // so its whole subtree follows the same selection and fixed rules.
                                ConflictDisplay cd = conflictChild.ToDisplay(true, bSelected, bNotFixed);
                                if (cd != null)
                                    ret.Children.Add(cd);
                            }
                        }
                        break;
                    case ConflictCategory.PicklistItem:
                    case ConflictCategory.FileFormat:
                    case ConflictCategory.TagFormat:
                    case ConflictCategory.GraphicalStyle:
                    case ConflictCategory.AnnotationStyle:
                    case ConflictCategory.Connector:
                    case ConflictCategory.DataView:
                        // These categories show their direct children in the enumeration order of
                        // the dictionary. A child filtered out returns null and is skipped.
                        if( ChildConflicts != null )
                        {
                            foreach (KeyValuePair<string, Conflict> childConflict in ChildConflicts)
                            {
                                ConflictDisplay cd = childConflict.Value.ToDisplay(true, bSelected, bNotFixed);
                                if (cd != null)
                                    ret.Children.Add(cd);
                            }
                        }
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Selects this node and, recursively, every node in ChildConflicts. Virtual dispatch lets
        /// subclass children also select their typed lists. A Fatal node stays unselected because
        /// of the setter guard, but its descendants are still selected.
        /// </summary>
        public virtual void SelectWithChildren()
        {
            Selected = true;

            if (ChildConflicts != null)
            {
                foreach( Conflict cchild in ChildConflicts.Values )
                {
                    cchild.SelectWithChildren();
                }
            }
        }

        /// <summary>
        /// Prunes fixed conflicts from ChildConflicts, and subclasses extend this to their typed
        /// lists. The result starts as true and is cleared only when a selected, unfixed child's
        /// own call returns false. A node with no children returns true.
        /// </summary>
        public virtual bool RemoveFixedConflicts()
        {
            bool bAllChildrenFixed = true;

            if (ChildConflicts != null)
            {
                // The pruned copy replaces the dictionary, so other holders of the old dictionary
                // still see the unpruned contents.
                ChildConflicts = RemoveFixedConflicts<Conflict>(ChildConflicts, ref bAllChildrenFixed);
            }

            return bAllChildrenFixed;
        }

        /// <summary>
        /// Builds a new dictionary rather than removing entries during enumeration, because
        /// changing a Dictionary inside foreach throws InvalidOperationException. Keys are carried
        /// over unchanged.
        /// </summary>
        internal static Dictionary<string, T> RemoveFixedConflicts<T>(Dictionary<string, T> conflicts, ref bool bAllChildrenFixed)
            where T : Conflict
        {
            Dictionary<string, T> newConflicts = new Dictionary<string, T>();
            foreach (KeyValuePair<string, T> conflict in conflicts)
            {
                // Fixed is checked first, so a fixed conflict is dropped with its whole subtree
                // and never recursed into. In the overrides Fixed already accounts for the
                // children.
                if (!conflict.Value.Fixed)
                {
                    //If this conflict is selected we need to see if its children are fixed.
                    if (conflict.Value.Selected)
                    {
                        // Only selected conflicts are recursed into. Unselected, unfixed ones are
                        // kept with their children untouched.
                        bool bIfRemove = conflict.Value.RemoveFixedConflicts();

                        if (bIfRemove)
                        {
                            // A selected conflict whose subtree call succeeded is deselected but
                            // kept. On a Fatal conflict the setter ignores this assignment.
                            conflict.Value.Selected = false;
                        }
                        else
                        {
                            // Shared through ref, so one unsuccessful child clears the flag for
                            // the caller's whole set of lists.
                            bAllChildrenFixed = false;
                        }
                    }

                    newConflicts.Add(conflict.Key, conflict.Value);
                }
            }

            return newConflicts;
        }

        /// <summary>
        /// List form of the same pruning. It keeps the order of the remaining conflicts and returns
        /// a new list for the same enumeration reason.
        /// </summary>
        internal static List<T> RemoveFixedConflicts<T>(List<T> conflicts, ref bool bAllChildrenFixed)
            where T : Conflict
        {
            List<T> newConflicts = new List<T>();
            foreach (T conflict in conflicts)
            {
                if (!conflict.Fixed)
                {
                    //If this conflict is selected we need to see if its children are fixed.
                    if (conflict.Selected)
                    {
                        bool bIfRemove = conflict.RemoveFixedConflicts();

                        if (bIfRemove)
                        {
                            conflict.Selected = false;
                        }
                        else
                        {
                            bAllChildrenFixed = false;
                        }
                    }

                    newConflicts.Add(conflict);
                }
            }

            return newConflicts;
        }

    }

    /// <summary>
    /// Conflict on a single attribute or expression, with old and new values and four lists of
    /// dependent conflicts. The lists start non-null, so ForEach and All need no null checks, and
    /// assigning null to one would make them throw.
    /// </summary>
    public class AttributeConflict : Conflict
    {
        public string OldValue { get; set; } = string.Empty;
        public string NewValue { get; set; } = string.Empty;
        public List<Conflict> TagConflicts { get; set; } = new List<Conflict>();
        public List<Conflict> GraphStyleConflicts { get; set; } = new List<Conflict>();
        public List<Conflict> AnnoStyleConflicts { get; set; } = new List<Conflict>();
        public List<Conflict> PicklistConflicts { get; set; } = new List<Conflict>();

        /// <summary>
        /// Example: no BaseConflict, Type Modify and all four lists empty gives true, because All
        /// on an empty list is true. With no BaseConflict and Type Fatal it is never fixed. With a
        /// BaseConflict that is not Resolved it is false whatever the children are. Assigning Fixed
        /// stores into the base auto-property, which this getter does not read.
        /// </summary>
        public override bool Fixed
        {
            get
            {
                //Without a base conflict it is fixed unless it is fatal; otherwise the base conflict decides.
                if ( BaseConflict == null ? Type != ConflictType.Fatal : BaseConflict.Resolved)
                {
                    //Are all the tag format conflicts fixed
                    if (this.TagConflicts.All(x => x.Fixed))
                    {
                        //Are all the graphical style conflicts fixed
                        if (this.GraphStyleConflicts.All(x => x.Fixed))
                        {
                            //Are all the annotation style conflicts fixed
                            if (this.AnnoStyleConflicts.All(x => x.Fixed))
                            {
                                //Are all the child picklist items fixed
                                return this.PicklistConflicts.All(x => x.Fixed);
                            }
                        }
                    }
                }

                // Reached when the base check fails or any dependent list still holds an unfixed
                // conflict.
                return false;
            }
        }

        /// <summary>
        /// Selects the column-style update text in ToDisplay for a Modify conflict.
        /// </summary>
        public bool IsExpression { get; set; }

        /// <summary>
        /// Does not call the base ToDisplay. Without a BaseConflict the text is just Name, for any
        /// Type. With one, only Add, Modify and Remove produce text, and every other type returns
        /// null, hiding the subtree.
        /// </summary>
        public override ConflictDisplay ToDisplay(bool bChildren, bool bSelected, bool bNotFixed)
        {
            if (bSelected && !Selected)
                return null;
            if (bNotFixed && Fixed)
                return null;

            string STR_VALUE = Name;
            if (BaseConflict != null)
            {
                switch (this.Type)
                {
                    case ConflictType.Add:
                        // Add text receives the attribute word, Name and NewValue.
                        STR_VALUE = string.Format( LocalResources.IDS_PROJECT_MERGE_ADD_ATTRIBUTE, LocalResources.IDS_PROJECT_MERGE_ATTRIBUTE, this.Name, this.NewValue);
                        break;
                    case ConflictType.Modify:
                        // An expression update passes only the old and new values. An attribute
                        // update passes the word, Name, the old value and the new value.
                        if (IsExpression)
                            STR_VALUE = string.Format(LocalResources.IDS_PROJECT_MERGE_UPDATE_COLUMN, this.OldValue, this.NewValue);
                        else
                            STR_VALUE = string.Format(LocalResources.IDS_PROJECT_MERGE_UPDATE_ATTRIBUTE, LocalResources.IDS_PROJECT_MERGE_ATTRIBUTE, this.Name, this.OldValue, this.NewValue);
                        break;
                    case ConflictType.Remove:
                        // Remove reuses the generic remove format with the attribute word as the
                        // object kind.
                        STR_VALUE = string.Format( LocalResources.IDS_PROJECT_MERGE_REMOVE, LocalResources.IDS_PROJECT_MERGE_ATTRIBUTE, Name );
                        break;
                    default:
                        return null;
                }
            }
            ConflictDisplay ret = new ConflictDisplay() { Value = STR_VALUE };

            // Children are appended in a fixed order: tag formats, graphical styles, annotation
            // styles, then picklists. ChildConflicts is not shown by this override.
            if (bChildren)
            {
                TagConflicts.ForEach(x => { ConflictDisplay cd = x.ToDisplay(true, bSelected, bNotFixed); if (cd != null) ret.Children.Add(cd); });
                GraphStyleConflicts.ForEach(x => { ConflictDisplay cd = x.ToDisplay(true, bSelected, bNotFixed); if (cd != null) ret.Children.Add(cd); });
                AnnoStyleConflicts.ForEach(x => { ConflictDisplay cd = x.ToDisplay(true, bSelected, bNotFixed); if (cd != null) ret.Children.Add(cd); });
                PicklistConflicts.ForEach(x => { ConflictDisplay cd = x.ToDisplay(true, bSelected, bNotFixed); if (cd != null) ret.Children.Add(cd); });
            }

            return ret;
        }

        public override void SelectWithChildren()
        {
            // The base call selects this node (unless Fatal) and ChildConflicts before the four
            // typed lists are walked.
            base.SelectWithChildren();
            TagConflicts.ForEach(x => x.SelectWithChildren());
            GraphStyleConflicts.ForEach(x => x.SelectWithChildren());
            AnnoStyleConflicts.ForEach(x => x.SelectWithChildren());
            PicklistConflicts.ForEach(x => x.SelectWithChildren());
        }

        /// <summary>
        /// The base call prunes ChildConflicts and seeds the flag. Each list prune may then clear
        /// the same flag through ref.
        /// </summary>
        public override bool RemoveFixedConflicts()
        {
            bool bAllChildrenFixed = base.RemoveFixedConflicts();

            TagConflicts = RemoveFixedConflicts<Conflict>(TagConflicts, ref bAllChildrenFixed);
            GraphStyleConflicts = RemoveFixedConflicts<Conflict>(GraphStyleConflicts, ref bAllChildrenFixed);
            AnnoStyleConflicts = RemoveFixedConflicts<Conflict>(AnnoStyleConflicts, ref bAllChildrenFixed);
            PicklistConflicts = RemoveFixedConflicts<Conflict>(PicklistConflicts, ref bAllChildrenFixed);

            return bAllChildrenFixed;
        }
    }

    /// <summary>
    /// Conflict on a table column, with its attribute conflicts and acq conflicts as typed
    /// children.
    /// </summary>
    public class ColumnConflict : Conflict
    {
        public List<AttributeConflict> AttributeConflicts { get; set; } = new List<AttributeConflict>();
        public List<Conflict> AcqConflicts { get; set; } = new List<Conflict>();
        /// <summary>
        /// Uses the same base rule as AttributeConflict, then requires every attribute and acq
        /// child to be fixed. Example: BaseConflict Resolved with one unresolved attribute gives
        /// false.
        /// </summary>
        public override bool Fixed
        {
            get
            {
                //Without a base conflict it is fixed unless it is fatal; otherwise the base conflict decides.
                if (BaseConflict == null ? Type != ConflictType.Fatal : BaseConflict.Resolved)
                {
                    //Are all the attribute conflicts fixed
                    if (this.AttributeConflicts.All(x => x.Fixed))
                    {
                        //Are all the child acq conflicts fixed
                        return this.AcqConflicts.All(x => x.Fixed);
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Builds its own text with bChildren false so the base does not also walk ChildConflicts.
        /// When the base returns null, because the node is filtered or is Fatal without an Error,
        /// no children are added. A Fatal node with an Error gets its children under the error
        /// line.
        /// </summary>
        public override ConflictDisplay ToDisplay(bool bChildren, bool bSelected, bool bNotFixed)
        {
            ConflictDisplay ret = base.ToDisplay(false, bSelected, bNotFixed);
            if (ret != null && bChildren)
            {
                AttributeConflicts.ForEach(x => { ConflictDisplay cd = x.ToDisplay(true, bSelected, bNotFixed); if (cd != null) ret.Children.Add(cd); });
                AcqConflicts.ForEach(x => { ConflictDisplay cd = x.ToDisplay(true, bSelected, bNotFixed); if (cd != null) ret.Children.Add(cd); });
            }
            return ret;
        }

        public override void SelectWithChildren()
        {
            base.SelectWithChildren();
            AttributeConflicts.ForEach(x => x.SelectWithChildren());
            AcqConflicts.ForEach(x => x.SelectWithChildren());
        }

        /// <summary>
        /// Same pattern as AttributeConflict. The base prunes ChildConflicts, then the attribute
        /// and acq lists share the flag.
        /// </summary>
        public override bool RemoveFixedConflicts()
        {
            bool bAllChildrenFixed = base.RemoveFixedConflicts();

            AttributeConflicts = RemoveFixedConflicts<AttributeConflict>(AttributeConflicts, ref bAllChildrenFixed);
            AcqConflicts = RemoveFixedConflicts<Conflict>(AcqConflicts, ref bAllChildrenFixed);

            return bAllChildrenFixed;
        }
    }

    /// <summary>
    /// Conflict on a whole table. It holds attribute, acq and column conflicts, the columns keyed
    /// in a dictionary.
    /// </summary>
    public class TableConflict : Conflict
    {
        public List<AttributeConflict> AttributeConflicts { get; set; } = new List<AttributeConflict>(); // collection of conflicts to the table attributes or expressions
        public Dictionary<string, ColumnConflict> ColumnConflicts { get; set; } = new Dictionary<string, ColumnConflict>(); // contains columns and their conflicts inside the table.
        public List<Conflict> AcqConflicts { get; set; } = new List<Conflict>();
        public bool HasErrors { get; set; } // set to true if there is an error that prevents this conflict from being fixed.
        /// <summary>
        /// Unlike the column and attribute rules, a missing BaseConflict passes the first check
        /// whatever the Type is. Fixedness then depends only on the attribute, column and acq
        /// children.
        /// </summary>
        public override bool Fixed
        {
            get
            {
                if( BaseConflict == null || BaseConflict.Resolved )
                {
                    if( AttributeConflicts.All( x => x.Fixed ) )
                    {
                        if( ColumnConflicts.All( x => x.Value.Fixed ) )
                        {
                            return AcqConflicts.All( x => x.Fixed );
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Children are appended as attributes, acq conflicts, then columns. Each column brings its
        /// own nested attribute and acq children.
        /// </summary>
        public override ConflictDisplay ToDisplay(bool bChildren, bool bSelected, bool bNotFixed)
        {
            ConflictDisplay ret = base.ToDisplay(false, bSelected, bNotFixed);
            if (ret != null && bChildren)
            {
                AttributeConflicts.ForEach(x => { ConflictDisplay cd = x.ToDisplay(true, bSelected, bNotFixed); if (cd != null) ret.Children.Add(cd); });
                AcqConflicts.ForEach(x => { ConflictDisplay cd = x.ToDisplay(true, bSelected, bNotFixed); if (cd != null) ret.Children.Add(cd); });

                foreach (ColumnConflict column in ColumnConflicts.Values)
                {
                    ConflictDisplay conflictDisplay = column.ToDisplay(true, bSelected, bNotFixed);
                    if (conflictDisplay != null)
                        ret.Children.Add(conflictDisplay);
                }
            }
            return ret;
        }

        /// <summary>
        /// Selects this node, ChildConflicts, the attribute and acq lists, then every column with
        /// its subtree.
        /// </summary>
        public override void SelectWithChildren()
        {
            base.SelectWithChildren();
            AttributeConflicts.ForEach(x => x.SelectWithChildren());
            AcqConflicts.ForEach(x => x.SelectWithChildren());
            foreach (ColumnConflict column in ColumnConflicts.Values)
            {
                column.SelectWithChildren();
            }
        }

        public override bool RemoveFixedConflicts()
        {
            bool bAllChildrenFixed = base.RemoveFixedConflicts();

            AttributeConflicts = RemoveFixedConflicts<AttributeConflict>(AttributeConflicts, ref bAllChildrenFixed);
            AcqConflicts = RemoveFixedConflicts<Conflict>(AcqConflicts, ref bAllChildrenFixed);
            // The column dictionary is pruned with its keys kept. Like the other lists, it is
            // replaced rather than changed in place.
            ColumnConflicts = RemoveFixedConflicts<ColumnConflict>(ColumnConflicts, ref bAllChildrenFixed);

            return bAllChildrenFixed;
        }
    }

    /// <summary>
    /// Adds source and target names to the base conflict and keeps all of the base behavior.
    /// </summary>
    public class FileConflict : Conflict
    {
        public string SourceName { get; set; }
        public string TargetName { get; set; }
    }

    /// <summary>
    /// Conflict on a single value, displayed from its source and target objects.
    /// </summary>
    public class ObjectConflict : Conflict
    {
        public object SourceObject { get; set; }
        public object TargetObject { get; set; }

        /// <summary>
        /// Only the categories listed below build text from SourceObject and TargetObject. Every
        /// other category falls back to the base display. The filters are checked here so that the
        /// listed categories honour them too.
        /// </summary>
        public override ConflictDisplay ToDisplay(bool bChildren, bool bSelected, bool bNotFixed)
        {
            if (bSelected && !Selected)
                return null;
            if (bNotFixed && Fixed)
                return null;

            string STR_OBJECT;

            switch (this.Category)
            {
                case ConflictCategory.ProjectVariable:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_PROJECTVARIABLE;
                    break;
                case ConflictCategory.GeneralSetting:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_SETTING;
                    break;
                case ConflictCategory.ColorSetting:
                    // ColorSetting is formatted with an empty object kind.
                    STR_OBJECT = string.Empty;
                    break;
                case ConflictCategory.Color:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_COLOR;
                    break;
                case ConflictCategory.DataViewProperty:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_DATAVIEW;
                    break;
                case ConflictCategory.DataViewLevel:
                    STR_OBJECT = LocalResources.IDS_PROJECT_MERGE_DATAVIEW_LEVEL;
                    break;
                default:
                        return base.ToDisplay(bChildren, bSelected, bNotFixed);
            }

            string STR_VALUE = Name;
            // Add needs SourceObject, and Modify needs both objects, because ToString is called on
            // them and a null throws. TargetObject is passed before SourceObject, matching the
            // old-value-then-new-value order used by AttributeConflict. Other types keep Name as
            // the text.
            switch (this.Type)
            {
                case ConflictType.Add:
                    STR_VALUE = string.Format(LocalResources.IDS_PROJECT_MERGE_ADD_ATTRIBUTE, STR_OBJECT, this.Name, this.SourceObject.ToString());
                    break;
                case ConflictType.Modify:
                    STR_VALUE = string.Format(LocalResources.IDS_PROJECT_MERGE_UPDATE_ATTRIBUTE, STR_OBJECT, this.Name, this.TargetObject.ToString(), this.SourceObject.ToString());
                    break;
                case ConflictType.Remove:
                    STR_VALUE = string.Format(LocalResources.IDS_PROJECT_MERGE_REMOVE, STR_OBJECT, Name);
                    break;
            }
            // These categories never get children, whatever bChildren is.
            return new ConflictDisplay() { Value = STR_VALUE };
        }
    }
}
