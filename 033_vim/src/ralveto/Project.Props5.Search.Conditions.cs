/*
 * Defines the search conditions nested in Props5.Search: an empty condition, a current condition,
 * a section box, a selection of entity IDs and a property test, all derived from BaseCondition.
 * Each concrete condition converts to and from a vim.SearchProto message through a create() method
 * and a constructor that takes that message. PropertyCondition can also be built from NwExchange
 * data. Comparison goes through Equals(Condition, ConditionEqualsContext), with
 * BaseCondition.IsEquals as the null-safe entry point, and some conditions record their kind in
 * the shared context as they are compared. SelectionCondition edits its entity list copy-on-write
 * and drops its storage slot on any edit, while SectionBoxCondition builds its Marker planes
 * lazily and caches them against the current project's bind3D object.
 */
using System;
using System.Collections.Generic;
using vim;
using ralveto;
using ralveto.db;
using Microsoft.IO;

using System.Linq;

namespace ralveto
{
    public partial class Project
    {
        #region properties
        public partial class Props5
        {
            public partial class Search
            {
                List<object> infixStream = new List<object>();
                List<object> postfixStream = new List<object>();
                PropertyConditionFirstObject _firstObjectCondition = null;

                /// <summary>
                /// Flags gathered while comparing conditions. SectionBoxCondition and
                /// PropertyCondition raise their flag in both Equals and FillEqualsContext, so a
                /// caller can learn which kinds of condition took part.
                /// </summary>
                public class ConditionEqualsContext
                {
                    public bool asSmart = false;
                    public bool isLink = false;
                    public bool existSectionBox = false;
                    public bool existMarkerSearchSet = false;
                    public bool existPropertyCondition = false;

                    /// <summary>
                    /// Clears every flag before a new comparison; isLink is the only field taken
                    /// from the caller rather than set to false.
                    /// </summary>
                    public void Reset(bool isLink)
                    {
                        asSmart = false;
                        this.isLink = isLink;
                        existSectionBox = false;
                        existMarkerSearchSet = false;
                        existPropertyCondition = false;
                    }
                }
                /// <summary>
                /// Defaults shared by every condition here: a leaf with no children, an Empty type,
                /// a size figure of 16, and an Equals that returns false, so a subclass that does
                /// not override it never compares equal, not even to itself.
                /// </summary>
                public abstract class BaseCondition : Condition
                {
                    /// <summary>
                    /// Overridden by each concrete condition to report its kind.
                    /// </summary>
                    public virtual ConditionEnum ConditionType {
                        get { return ConditionEnum.Empty; }
                    }

                    /// <summary>
                    /// Leaf traversal: enter is called once, and leave runs only if enter returned
                    /// non-null, receiving that same object back. This default never calls the
                    /// token callback.
                    /// </summary>
                    public virtual void Traverse(
                        Func<Condition, object> enter,
                        Action<Condition, object> leave,
                        Action<Set.TokenEnum> token
                        )
                    {
                        object o = enter(this);
                        if (o != null) leave(this, o);
                    }
                    /// <summary>
                    /// Calls action once on this condition; the bool result is ignored because a
                    /// leaf has nothing further to visit.
                    /// </summary>
                    public virtual void Traverse(Func<Condition, bool> action)
                    {
                        action(this);
                    }

                    /// <summary>
                    /// Does nothing by default; SelectionCondition overrides it to pass itself to
                    /// the action, which lets a caller reach the selection conditions in a tree.
                    /// </summary>
                    public virtual void TraverseStorages(Action<SelectionCondition> action)
                    {
                    }

                    /// <summary>
                    /// Base figure that subclasses add their own amounts to through
                    /// base.AmountParrots.
                    /// </summary>
                    public virtual long AmountParrots
                    {
                        get{ return 16; }
                    }

                    /// <summary>
                    /// Implementations may record in the context what kind of condition took part;
                    /// this default records nothing.
                    /// </summary>
                    public virtual bool Equals(Condition other, ConditionEqualsContext context)
                    {
                        return false;
                    }

                    public virtual void FillEqualsContext(ConditionEqualsContext context)
                    {
                    }
                    /// <summary>
                    /// Two nulls are equal and a single null is unequal; otherwise the call goes to
                    /// o0's Equals, so the context flags raised are those of o0's type.
                    /// </summary>
                    public static bool IsEquals(Condition o0, Condition o1, ConditionEqualsContext context)
                    {
                        if (o0 == null) return o1 == null;
                        else if (o1 == null) return o0 == null;
                        else return o0.Equals(o1, context);
                    }
                }

                /// <summary>
                /// Matches any other EmptyContition whatever the context; ConditionType repeats the
                /// base value.
                /// </summary>
                public class EmptyContition : BaseCondition
                {
                    public override ConditionEnum ConditionType
                    {
                        get { return ConditionEnum.Empty; }
                    }

                    public override bool Equals(Condition other, ConditionEqualsContext context)
                    {
                        return other is EmptyContition;
                    }
                }
                /// <summary>
                /// Holds no state, so any two instances are equal.
                /// </summary>
                public class CurrentCondition : BaseCondition
                {
                    public override ConditionEnum ConditionType
                    {
                        get { return ConditionEnum.Current; }
                    }

                    public override bool Equals(Condition other, ConditionEqualsContext context)
                    {
                        return other is CurrentCondition;
                    }
                }

//-----------------------------------------------------   SectionBoxCondition
                public class SectionBoxCondition : BaseCondition
                {
                    /// <summary>
                    /// Planes in Marker form, built from s_sectioncuts by the Sectioncuts getter
                    /// and cached together with the project bind3D they were built against, kept in
                    /// prj_bind3D.
                    /// </summary>
                    List<Marker.Plane> sectioncuts;
                    Project.Bind3D prj_bind3D;

                    /// <summary>
                    /// Stored proto form, set by the constructors; Equals and create work only with
                    /// these two fields.
                    /// </summary>
                    List<vim.Plane> s_sectioncuts;
                    vim.Bind3d s_bind3d;

                    public override ConditionEnum ConditionType
                    {
                        get { return ConditionEnum.SectionBox; }
                    }
                    /// <summary>
                    /// 16 from the base plus 240 and 16, giving 272.
                    /// </summary>
                    public override long AmountParrots
                    {
                        get { return base.AmountParrots + 240 + 16; }
                    }
                    /// <summary>
                    /// Converts the stored planes lazily using the bind transform of s_bind3d. The
                    /// lock keeps two threads from rebuilding or reading the cache at the same
                    /// time.
                    /// </summary>
                    public List<Marker.Plane> Sectioncuts
                    {
                        get
                        {
                            lock (this)
                            {
                                // Cache hit only when a list exists and the current project's
                                // bind3D is the very object it was built against. A different
                                // bind3D object, even an equal one, forces a rebuild, and with no
                                // current project the list is rebuilt on every call.
                                if (sectioncuts != null
                                    && vim.Marker.api.CurrentProject() != null
                                    && object.ReferenceEquals(prj_bind3D, vim.Marker.api.CurrentProject().bind3D)) return sectioncuts;

                                // Recorded before building so the next call can compare
                                // references.
                                prj_bind3D = vim.Marker.api.CurrentProject()?.bind3D;
                                vim.MarkerAPI.BindTransform bt;
                                bool bt_ok = vim.Marker.api.GetBindTransform(s_bind3d, out bt);
                                // When no stored planes exist nothing is built, and the getter
                                // returns null.
                                if (s_sectioncuts != null)
                                {
                                    sectioncuts = new List<vim.Marker.Plane>(s_sectioncuts.Count);
                                    // Each plane is built from bt_ok, bt and the stored plane, so
                                    // the result depends on the transform that holds at the time
                                    // of the call.
                                    foreach (var it in s_sectioncuts) sectioncuts.Add(new vim.Marker.Plane(bt_ok, bt, it));
                                }
                                return sectioncuts;
                            }
                        }
                    }
                    /// <summary>
                    /// Wraps s_bind3d in a new Marker.Bind3d on every read, so each caller gets its
                    /// own object; null when no bind was stored.
                    /// </summary>
                    public vim.Marker.Bind3d bind3d
                    {
                        get
                        {
                            if (s_bind3d != null) return new vim.Marker.Bind3d(s_bind3d);
                            return null;
                        }
                    }
                    public override bool Equals(Condition _other, ConditionEqualsContext context)
                    {
                        // Set before the type check, so the flag is raised even when other is not
                        // a section box.
                        context.existSectionBox = true;
                        var other = _other as SectionBoxCondition;
                        if (other != null)
                        {
                            // Compares the stored proto data, not the cached Marker planes, so the
                            // result does not depend on which project is open.
                            if (!vim.Marker.Bind3d.IsEquals(s_bind3d, other.s_bind3d)) return false;
                            if (!vim.Marker.Plane.IsEquals(s_sectioncuts, other.s_sectioncuts)) return false;

                            return true;
                        }

                        return false;
                    }

                    /// <summary>
                    /// Lets a caller record that a section box is present without running a
                    /// comparison.
                    /// </summary>
                    public override void FillEqualsContext(ConditionEqualsContext context)
                    {
                        context.existSectionBox = true;
                    }

                    /// <summary>
                    /// The message is given the same plane list object held in s_sectioncuts, not a
                    /// new list.
                    /// </summary>
                    public vim.SearchProto.SectionBoxCondition create()
                    {
                        var r = new vim.SearchProto.SectionBoxCondition();
                        r.bind3d = s_bind3d;
                        r.sectioncuts = s_sectioncuts;

                        return r; 
                    }
                    /// <summary>
                    /// Keeps the message's bind and plane list as they are; conversion to Marker
                    /// planes waits until Sectioncuts is read.
                    /// </summary>
                    public SectionBoxCondition(vim.SearchProto.SectionBoxCondition s)
                    {
                        s_bind3d = s.bind3d;
                        s_sectioncuts = s.sectioncuts;
                    }

                    /// <summary>
                    /// Converts Marker planes into stored planes with the bind transform of bind3d.
                    /// sectioncuts must not be null, since its Count is read before the loop.
                    /// </summary>
                    public SectionBoxCondition(List<Marker.Plane> sectioncuts, Marker.Bind3d bind3d)
                    {
                        vim.MarkerAPI.BindTransform bt;
                        bool bt_ok = vim.Marker.api.GetBindTransform(bind3d, out bt);
                        // bind3d may be null, which leaves s_bind3d null; the transform above is
                        // requested from the Marker object before this conversion.
                        s_bind3d = bind3d?.create();

                        s_sectioncuts = new List<vim.Plane>(sectioncuts.Count);
                        foreach (var it in sectioncuts)
                        {
                            // Each plane's bind is cleared and rebuilt from bt before createPlane
                            // turns it into the stored form together with bt_ok.
                            var plane = new Marker.Plane(it);
                            plane.ClearBind();
                            plane.makeBind(bt);

                            s_sectioncuts.Add(plane.createPlane(bt_ok, bt));
                        }
                    }
                }

//-----------------------------------------------------   SelectionCondition
                public class SelectionCondition : BaseCondition
                {
                    /// <summary>
                    /// Written to the message as an int by create and read back with a cast, so the
                    /// numbers Add = 0 and Remove = 1 are part of the stored form.
                    /// </summary>
                    public enum OperationEnum
                    {
                        Add = 0,
                        Remove,
                    }
                    /// <summary>
                    /// Lazy hash index over Items used by Contains. It is set to null whenever
                    /// Items is replaced, and Add, Remove and the range methods keep it in step
                    /// only while it exists.
                    /// </summary>
                    HashSet<EntityID> setItems;

                    public override ConditionEnum ConditionType
                    {
                        get { return ConditionEnum.Selection; }
                    }

                    /// <summary>
                    /// Passes this condition to the action, so a walk over a tree reaches each
                    /// selection condition.
                    /// </summary>
                    public override void TraverseStorages(Action<SelectionCondition> action)
                    {
                        action(this);
                    }

                    /// <summary>
                    /// Grows with the item count: for 10 items it is 16 + 12 + 16 + 80 = 124.
                    /// </summary>
                    public override long AmountParrots
                    {
                        get { return base.AmountParrots + 4 * 3 + 16 + Count * 8; }
                    }

                    public OperationEnum Operation { get; private set; }
                    /// <summary>
                    /// Zero while Items is null, which is the state of a condition read from a
                    /// message until setItemsFromStorage is called.
                    /// </summary>
                    public int Count { get { return Items != null ? Items.Count : 0; } }
                    /// <summary>
                    /// Once true, nothing in this class sets it back. While false, Items may be a
                    /// list shared with a clone or with the caller, so each edit first copies it;
                    /// while true, the list belongs to this instance and is edited in place.
                    /// </summary>
                    public bool Changed { get; private set; } //is Items changed or not

                    public List<EntityID> Items { get; protected set; }

                    /// <summary>
                    /// Builds the index from Items on first use. Items must not be null here,
                    /// because a HashSet cannot be built from a null collection.
                    /// </summary>
                    void fillSetItems()
                    {
                        if (setItems == null) setItems = new HashSet<EntityID>(Items);
                    }

                    /// <summary>
                    /// Refers to a stored copy of the items. Add, Remove and the range methods set
                    /// it to null whenever they change Items, since the stored copy would no longer
                    /// match; Equals compares by its storage_hash when it is present.
                    /// </summary>
                    public vim.SearchProto.SelectionStorageSlot storage_slot { get; protected set; }

                    /// <summary>
                    /// Sets the slot without touching Items, the index or Changed.
                    /// </summary>
                    public void setStorage(vim.SearchProto.SelectionStorageSlot storage_slot)
                    {
                        this.storage_slot = storage_slot;
                    }
                    /// <summary>
                    /// Replaces the list and drops the index so the next Contains rebuilds it from
                    /// the new list; Changed and storage_slot are left as they were.
                    /// </summary>
                    public void setItemsFromStorage(List<EntityID> items)
                    {
                        Items = items;
                        setItems = null;
                    }

                    /// <summary>
                    /// A set lookup instead of a list scan; the first call builds the index with
                    /// one pass over Items.
                    /// </summary>
                    public bool Contains(EntityID entity)
                    {
                        fillSetItems();
                        return setItems.Contains(entity);
                    }

                    /// <summary>
                    /// Items already in the list are reported back, not added. Duplicates inside
                    /// entityIds are caught as well, since each one is entered into hasItems as it
                    /// goes. On the first change the list is copied before any element is added, so
                    /// the list that existed before this call stays as it was. Returns true if
                    /// anything was added, which is false for an empty
                    /// input.
                    /// </summary>
                    public bool TryAddRange(List<EntityID> entityIds, out List<EntityID> alreadyExistsEntityIds)
                    {
                        alreadyExistsEntityIds = new List<EntityID>();
                        var items = Items;
                        // Built from the current items on every call, apart from setItems, so
                        // these membership checks neither build nor depend on the lazy index.
                        var hasItems = new HashSet<EntityID>(items);

                        foreach(var entityId in entityIds) 
                        {
                            // Example: with Items [a] and input [a, b, b], b is added once, [a, b]
                            // is reported back, and the method returns true because 2 is less than
                            // 3.
                            if (!hasItems.Add(entityId))
                            {
                                alreadyExistsEntityIds.Add(entityId);
                                continue;
                            }

                            // Any real addition invalidates the stored snapshot.
                            storage_slot = null;
                            if (!Changed)
                            {
                                // First edit in this instance's life: take a private copy so a
                                // list shared with a clone or the caller keeps its contents.
                                Items = new List<EntityID>(Items);
                                setItems = null;
                                Changed = true;
                            }
                            Items.Add(entityId);
                            // setItems is null right after the copy above, so this keeps the index
                            // in step only when the list was already owned and the index already
                            // built.
                            if (setItems != null) setItems.Add(entityId);
                        }
                        if (alreadyExistsEntityIds.Count < entityIds.Count && !Changed)
                        {
                            Items = new List<EntityID>(Items);
                            setItems = null;
                            Changed = true;
                        }

                        return alreadyExistsEntityIds.Count < entityIds.Count;
                    }
                    /// <summary>
                    /// Mirror of TryAddRange: entities not present are reported in
                    /// notFoundEntityIds, and a repeated ID is reported on its second occurrence
                    /// because the first one already took it out of hasItems. Example: with Items
                    /// [a, b] and input [b, b, c], b is removed, [b, c] is reported and the method
                    /// returns true because 2 is less than 3.
                    /// </summary>
                    public bool TryRemoveRange(List<EntityID> entityIds, out List<EntityID> notFoundEntityIds) 
                    {
                        notFoundEntityIds = new List<EntityID>();
                        var items = Items;
                        var hasItems = new HashSet<EntityID>(items);
                        foreach (var entityId in entityIds)
                        {
                            if (!hasItems.Remove(entityId))
                            {
                                notFoundEntityIds.Add(entityId);
                                continue;
                            }

                            storage_slot = null;
                            if (!Changed)
                            {
                                Items = new List<EntityID>(Items);
                                setItems = null;
                                Changed = true;
                            }
                            // List.Remove takes out the first matching entry only; the check above
                            // guarantees that one exists.
                            Items.Remove(entityId);
                            if (setItems != null) setItems.Remove(entityId);
                        }
                        if (notFoundEntityIds.Count < entityIds.Count && !Changed)
                        {
                            Items = new List<EntityID>(Items);
                            setItems = null;
                            Changed = true;
                        }
                        return notFoundEntityIds.Count < entityIds.Count;

                    }
                    /// <summary>
                    /// Returns false without any change when the entity is already present;
                    /// otherwise the first edit copies the list so a shared list is left untouched.
                    /// </summary>
                    public bool Add(EntityID entity)
                    {
                        if (Contains(entity)) return false;
                        if (!Changed)
                        {
                            Items = new List<EntityID>(Items);
                            setItems = null;
                            Changed = true;
                        }
                        this.storage_slot = null;
                        Items.Add(entity);
                        if (setItems != null) setItems.Add(entity);
                        return true;
                    }

                    /// <summary>
                    /// Returns false when the entity is absent; otherwise the same copy on first
                    /// edit and slot reset as Add.
                    /// </summary>
                    public bool Remove(EntityID entity)
                    {
                        if (!Contains(entity)) return false;
                        if (!Changed)
                        {
                            Items = new List<EntityID>(Items);
                            setItems = null;
                            Changed = true;
                        }
                        storage_slot = null;
                        Items.Remove(entity);
                        if (setItems != null) setItems.Remove(entity);
                        return true;
                    }

                    /// <summary>
                    /// An edited list is copied because this instance goes on editing it in place,
                    /// and the copy carries no storage slot. An unedited list and its slot are
                    /// shared instead, and the clone leaves that list untouched because it starts
                    /// with Changed false and copies before its own first edit.
                    /// </summary>
                    public SelectionCondition Clone()
                    {
                        var result = new SelectionCondition();
                        result.Operation = Operation;
                        if (Changed)
                        {
                            result.Items = new List<EntityID>(Items);
                        }
                        else
                        {
                            result.Items = Items;
                            result.storage_slot = storage_slot;
                        }

                        return result;
                    }
                    public override bool Equals(Condition _other, ConditionEqualsContext context)
                    {
                        // Free to use storage for compare but not for ==Items
                        var other = _other as SelectionCondition;
                        if (other != null)
                        {
                            if (Operation != other.Operation) return false;
                            // When this side has a slot, the result rests on the two hashes alone;
                            // if only other has a slot, the comparison falls through to the items.
                            if (storage_slot != null)
                            {
                                if (other.storage_slot == null) return false;
                                return storage_slot.storage_hash == other.storage_slot.storage_hash;
                            }

                            // Two null lists are equal; a single null list is unequal.
                            if (Items == null)
                            {
                                return other.Items == null;
                            }
                            if (other.Items == null) return Items == null;

                            var count = Items.Count;
                            if (count != other.Items.Count) return false;

                            // Position by position, so the same entities in another order are not
                            // equal.
                            for (int i = 0; i < count; i++)
                            {
                                if (!Items[i].Equals(other.Items[i])) return false;
                            }
                            return true;
                        }

                        return false;
                    }

                    /// <summary>
                    /// Used only by Clone, which fills in the fields itself.
                    /// </summary>
                    private SelectionCondition()
                    { }
                    /// <summary>
                    /// Takes the caller's list as given; Changed starts false, so the first edit
                    /// works on a copy and the caller's list keeps its contents.
                    /// </summary>
                    public SelectionCondition(OperationEnum op, List<EntityID> items)
                    {
                        this.Operation = op;
                        this.Items = items;
                    }

                    /// <summary>
                    /// Writes the operation and the storage slot; Items are not written into the
                    /// message.
                    /// </summary>
                    public vim.SearchProto.SelectionCondition create()
                    {
                        return new vim.SearchProto.SelectionCondition
                        {
                            operaion = (int)Operation,
                            storage_slot = storage_slot
                        };
                    }
                    /// <summary>
                    /// Items stay null here, so Count is 0 and Contains cannot build its index
                    /// until setItemsFromStorage supplies a list.
                    /// </summary>
                    public SelectionCondition(vim.SearchProto.SelectionCondition s)
                    {
                        Operation = (OperationEnum)s.operaion;
                        storage_slot = s.storage_slot;
                    }
                }

//-----------------------------------------------------    PropertyCondition
                public partial class PropertyCondition : BaseCondition
                {
                    internal List<string> cachedValue;
                    internal List<db.UserAttrib> userAttribs;
                    internal List<db.UserAttrib> userAttribsCategory;

                    public override ConditionEnum ConditionType
                    {
                        get { return ConditionEnum.Property; }
                    }

                    public override long AmountParrots
                    {
                        // 16 from the base plus 8 + 96 + 40 + 24, giving 184.
                        get { return base.AmountParrots + 8 + 24 * 4 + 10 * 4 + 6 * 4; }
                    }

                    public FlagsEnum Flags { get; private set; }
                    public NameType Category { get; private set; }
                    public NameType Property { get; private set; }
                    public DataType Value { get; private set; }

                    public TestEnum Test { get; private set; }

                    /// <summary>
                    /// A missing Category or Property leaves its two names null, and value_type is
                    /// 0 when there is no Value, otherwise the int value of Value.Type.
                    /// </summary>
                    public ralveto.db.Attrib GetAttrib()
                    {
                        return new db.Attrib()
                        {
                            category_name = Category?.Internal,
                            category_display_name = Category?.Value,
                            name = Property?.Internal,
                            display_name = Property?.Value,
                            value_type = Value != null ? (int)Value.Type : 0,
                        };
                    }

                    public override bool Equals(Condition _other, ConditionEqualsContext context)
                    {
                        // Raised before the type check, so it is set whenever a property condition
                        // is on the left side of a comparison.
                        context.existPropertyCondition = true;

                        var other = _other as PropertyCondition;
                        if (other != null)
                        {
                            // The enum checks run before the name and value comparisons.
                            if (Flags != other.Flags) return false;
                            if (Test != other.Test) return false;
                            if (!NameType.IsEquals(Category, other.Category)) return false;
                            if (!NameType.IsEquals(Property, other.Property)) return false;
                            if (!DataType.IsEquals(Value, other.Value)) return false;

                            return true;
                        }

                        return false;
                    }

                    public override void FillEqualsContext(ConditionEqualsContext context)
                    {
                        context.existPropertyCondition = true;
                    }

                    /// <summary>
                    /// Null parts stay null in the message, and the two enums are stored as their
                    /// int values.
                    /// </summary>
                    public vim.SearchProto.PropertyCondition create() 
                    {
                        return new vim.SearchProto.PropertyCondition
                        {
                            flags = (int)Flags,
                            category = Category?.create(),
                            property = Property?.create(),
                            value = Value?.create(),
                            test = (int)Test,
                        };
                    }
                    /// <summary>
                    /// Reverses create: null message parts give null properties, and the int fields
                    /// are cast back to the enums without range checks.
                    /// </summary>
                    public PropertyCondition(vim.SearchProto.PropertyCondition s)
                    {
                        Flags = (FlagsEnum)s.flags;
                        Category = s.category != null ? new NameType(s.category) : null;
                        Property = s.property != null ? new NameType(s.property) : null;
                        Value = s.value != null ? new DataType(s.value) : null;
                        Test = (TestEnum)s.test;
                    }
                    public PropertyCondition(FlagsEnum Flags,NameType Category, NameType Property, DataType Value, TestEnum Test)
                    {
                        this.Flags = Flags;
                        this.Category = Category;
                        this.Property = Property;
                        this.Value = Value;
                        this.Test = Test;
                    }


                    /// <summary>
                    /// Maps each listed NwExchange test to the TestEnum member of the same name; a
                    /// value not listed leaves Test unchanged, which in the NwExchange constructor
                    /// means its default.
                    /// </summary>
                    void setTest(NwExchange.findspectestType nw)
                    {
                        switch (nw)
                        {
                            case NwExchange.findspectestType.never:
                                Test = TestEnum.never;
                                break;
                            case NwExchange.findspectestType.attrib:
                                Test = TestEnum.attrib;
                                break;
                            case NwExchange.findspectestType.no_attrib:
                                Test = TestEnum.no_attrib;
                                break;
                            case NwExchange.findspectestType.prop:
                                Test = TestEnum.prop;
                                break;
                            case NwExchange.findspectestType.no_prop:
                                Test = TestEnum.no_prop;
                                break;
                            case NwExchange.findspectestType.same_type:
                                Test = TestEnum.same_type;
                                break;
                            case NwExchange.findspectestType.equals:
                                Test = TestEnum.equals;
                                break;
                            case NwExchange.findspectestType.not_equals:
                                Test = TestEnum.not_equals;
                                break;
                            case NwExchange.findspectestType.less_than:
                                Test = TestEnum.less_than;
                                break;
                            case NwExchange.findspectestType.less_equal:
                                Test = TestEnum.less_equal;
                                break;
                            case NwExchange.findspectestType.greater_equal:
                                Test = TestEnum.greater_equal;
                                break;
                            case NwExchange.findspectestType.greater_than:
                                Test = TestEnum.greater_than;
                                break;
                            case NwExchange.findspectestType.contains:
                                Test = TestEnum.contains;
                                break;
                            case NwExchange.findspectestType.wildcard:
                                Test = TestEnum.wildcard;
                                break;
                        }
                    }
                    /// <summary>
                    /// Maps NwExchange flag bits to FlagsEnum: bits 1, 2, 4, 8, 16, 128 and 256
                    /// each turn on one flag, while bits 32, 64 and anything above 256 are dropped.
                    /// Example: 19 = 16 + 2 + 1 gives MatchCase, InfValue and InfCategory.
                    /// </summary>
                    void setFlags(int nw)
                    {
                        Flags = 0;
                        Flags |= (nw & 1) == 0 ? 0 : FlagsEnum.InfCategory;
                        Flags |= (nw & 2) != 0 ? FlagsEnum.InfValue : 0;
                        Flags |= (nw & 4) != 0 ? FlagsEnum.CategoryWithSpaces : 0;
                        Flags |= (nw & 8) != 0 ? FlagsEnum.ValueWithSpaces : 0;
                        Flags |= (nw & 16) != 0 ? FlagsEnum.MatchCase : 0;
                        Flags |= (nw & 128) != 0 ? FlagsEnum.MatchWholeWord : 0;
                        Flags |= (nw & 256) != 0 ? FlagsEnum.ValueAsWords : 0;
                    }

                    /// <summary>
                    /// Builds a property condition from NwExchange data; missing property and value
                    /// parts are left null, while a missing category gets a default.
                    /// </summary>
                    internal PropertyCondition(NwExchange.condition nw)
                    {
                        int flags = 0;
                        // A missing or non-numeric flags string leaves flags at 0, since TryParse
                        // writes 0 on failure, so no flags are set.
                        if (nw.flags != null) int.TryParse(nw.flags, out flags);
                        setFlags(flags);

                        // Without a category a fixed default NameType is used, so Category is
                        // never null after this constructor.
                        if (nw.category != null) Category = new NameType(nw.category);
                        else Category = new NameType("LcOaNode", "Item");
                        if (nw.property != null) Property = new NameType(nw.property);
                        if (nw.value != null) Value = new DataType(nw.value);

                        setTest(nw.test);
                    }

                    #region class NameType
                    /// <summary>
                    /// Pair of an internal name and a display value, compared field by field.
                    /// </summary>
                    public class NameType
                    {
                        public string Internal { get; private set; }
                        public string Value { get; private set; }

                        /// <summary>
                        /// Recomputed on every read by feeding Internal and then Value into a new
                        /// vim.Hash state; the order of the two updates is part of the result.
                        /// </summary>
                        public long Hash
                        {
                            get
                            {
                                var state = vim.Hash.Reset();
                                state.Update(Internal);
                                state.Update(Value);
                                return (long)state.Get();
                            }
                        }
                        /// <summary>
                        /// Uses ordinal string comparison, and a null field matches only another
                        /// null field.
                        /// </summary>
                        public bool equals(NameType other)
                        {
                            if (other == null) return false;
                            if (!string.Equals(Internal, other.Internal)) return false;
                            if (!string.Equals(Value, other.Value)) return false;

                            return true;
                        }
                        /// <summary>
                        /// Null-safe wrapper used by PropertyCondition.Equals: two nulls are equal,
                        /// a single null is not.
                        /// </summary>
                        public static bool IsEquals(NameType o0, NameType o1)
                        {
                            if (o0 == null) return o1 == null;
                            else if (o1 == null) return o0 == null;
                            else return o0.equals(o1);
                        }
                        public vim.SearchProto.PropertyCondition.NameType create()
                        {
                            return new vim.SearchProto.PropertyCondition.NameType
                            {
                                Internal = Internal,
                                Value = Value,
                            };
                        }
                        public NameType(vim.SearchProto.PropertyCondition.NameType s)
                        {
                            Internal = s.Internal;
                            Value = s.Value;
                        }
                        /// <summary>
                        /// A null source leaves both fields null instead of throwing.
                        /// </summary>
                        public NameType(NameType other)
                        {
                            if (other != null)
                            {
                                Internal = other.Internal;
                                Value = other.Value;
                            }
                        }

                        public NameType(string Internal, string Value)
                        {
                            this.Internal = Internal;
                            this.Value = Value;
                        }

                        /// <summary>
                        /// Reads the nested name, and leaves both fields null when it is absent; nw
                        /// itself must not be null.
                        /// </summary>
                        public NameType(NwExchange.nameType nw)
                        {
                            if (nw.name != null)
                            {
                                Internal = nw.name.@internal;
                                Value = nw.name.Value;
                            }
                        }

                        /// <summary>
                        /// Unlike the nameType overload, this one accepts a null argument and then
                        /// leaves both fields null.
                        /// </summary>
                        internal NameType(NwExchange.name nw)
                        {
                            if (nw != null)
                            {
                                Internal = nw.@internal;
                                Value = nw.Value;
                            }
                        }
                    }
                    #endregion

                    #region class DataType
                    public partial class DataType
                    {
                        public TypeEnum Type { get; private set; }
                        public List<Value> Values { get; private set; }

                        /// <summary>
                        /// Equal when the types match and the value lists have the same length and
                        /// the same values at each position, each pair judged by Value.IsEquals.
                        /// </summary>
                        public bool equals(DataType other)
                        {
                            if (other == null) return false;
                            if (Type != other.Type) return false;

                            if (Values == null)
                            {
                                return other.Values == null;
                            }
                            if (other.Values == null) return Values == null;

                            int count = Values.Count;
                            if (count != other.Values.Count) return false;

                            // Position by position, so the same values in another order are not
                            // equal.
                            for (int i = 0; i < count; i++) if (!Props5.Value.IsEquals(Values[i], other.Values[i])) return false;
                            return true;
                        }
                        public static bool IsEquals(DataType o0, DataType o1)
                        {
                            if (o0 == null) return o1 == null;
                            else if (o1 == null) return o0 == null;
                            else return o0.equals(o1);
                        }
                        /// <summary>
                        /// Values go into one of three typed lists chosen by Type: the long, double
                        /// or string list. With null Values or a Type outside these groups no list
                        /// is set, and only the type number is written.
                        /// </summary>
                        public vim.SearchProto.PropertyCondition.DataType create()
                        {
                            var r = new vim.SearchProto.PropertyCondition.DataType { type = (int)Type };
                            if (Values != null)
                            {
                                switch (Type)
                                {
                                    case TypeEnum.Long:
                                    case TypeEnum.Bool:
                                    case TypeEnum.Time:
                                        r.long_items = new List<long>();
                                        foreach (var item in Values) r.long_items.Add(item.Long);
                                        break;

                                    case TypeEnum.Double:
                                    case TypeEnum.Linear:
                                    case TypeEnum.Angle:
                                    case TypeEnum.Area:
                                    case TypeEnum.Volume:
                                        r.double_items = new List<double>();
                                        foreach (var item in Values) r.double_items.Add(item.Double);
                                        break;

                                    case TypeEnum.IdentifierString:
                                    case TypeEnum.DisplayString:
                                        r.string_items = new List<string>();
                                        foreach (var item in Values) r.string_items.Add(item.String);
                                        break;
                                }
                            }

                            return r;
                        }
                        /// <summary>
                        /// Reads only the list that matches Type and ignores the other two; a
                        /// missing list or an unlisted Type leaves Values null. Each item is
                        /// wrapped with Type cast to db.AttribBase.ValueType, and the cast keeps
                        /// the number, so each TypeEnum member must share its number with the
                        /// matching ValueType.
                        /// </summary>
                        public DataType(vim.SearchProto.PropertyCondition.DataType s)
                        {
                            Type = (TypeEnum)s.type;
                            switch (Type)
                            {
                                case TypeEnum.Long:
                                case TypeEnum.Bool:
                                case TypeEnum.Time:
                                    if (s.long_items != null)
                                    {
                                        Values = new List<Value>(s.long_items.Count);
                                        foreach (var item in s.long_items) Values.Add(new Value((db.AttribBase.ValueType)Type, item));
                                    }
                                    break;

                                case TypeEnum.Double:
                                case TypeEnum.Linear:
                                case TypeEnum.Angle:
                                case TypeEnum.Area:
                                case TypeEnum.Volume:
                                    if (s.double_items != null)
                                    {
                                        Values = new List<Value>(s.double_items.Count);
                                        foreach (var item in s.double_items) Values.Add(new Value((db.AttribBase.ValueType)Type, item));
                                    }
                                    break;

                                case TypeEnum.IdentifierString:
                                case TypeEnum.DisplayString:
                                    if (s.string_items != null)
                                    {
                                        Values = new List<Value>(s.string_items.Count);
                                        foreach (var item in s.string_items) Values.Add(new Value((db.AttribBase.ValueType)Type, item));
                                    }
                                    break;
                            }
                        }
                        /// <summary>
                        /// The new list holds the same items as the source, but adding to or
                        /// removing from one list does not change the other. A null source leaves
                        /// Type at its default and Values null.
                        /// </summary>
                        public DataType(DataType other)
                        {
                            if (other != null)
                            {
                                Type = other.Type;
                                if (other.Values != null)
                                {
                                    Values = new List<Value>(other.Values.Count);
                                    foreach (var item in other.Values) Values.Add(item);
                                }
                            }
                        }

                        /// <summary>
                        /// Takes the caller's list as given, without making a new one.
                        /// </summary>
                        public DataType(TypeEnum Type, List<Value> Values)
                        {
                            this.Type = Type;
                            this.Values = Values;
                        }


                        /// <summary>
                        /// Maps NwExchange data type names to TypeEnum, with wstring becoming
                        /// DisplayString and name becoming IdentifierString; an unlisted value
                        /// leaves Type unchanged.
                        /// </summary>
                        void setType(NwExchange.datatypeType nw)
                        {
                            switch (nw)
                            {
                                case NwExchange.datatypeType.@float:
                                    Type = TypeEnum.Double;
                                    break;
                                case NwExchange.datatypeType.int32:
                                    Type = TypeEnum.Long;
                                    break;
                                case NwExchange.datatypeType.@bool:
                                    Type = TypeEnum.Bool;
                                    break;

                                case NwExchange.datatypeType.wstring:
                                    Type = TypeEnum.DisplayString;
                                    break;
                                case NwExchange.datatypeType.time:
                                    Type = TypeEnum.Time;
                                    break;
                                case NwExchange.datatypeType.linear:
                                    Type = TypeEnum.Linear;
                                    break;
                                case NwExchange.datatypeType.area:
                                    Type = TypeEnum.Area;
                                    break;
                                case NwExchange.datatypeType.volume:
                                    Type = TypeEnum.Volume;
                                    break;
                                case NwExchange.datatypeType.angle:
                                    Type = TypeEnum.Angle;
                                    break;
                                case NwExchange.datatypeType.name:
                                    Type = TypeEnum.IdentifierString;
                                    break;
                            }
                        }
                    }
                    #endregion
                }
            }
        }




        #endregion
    }
}
