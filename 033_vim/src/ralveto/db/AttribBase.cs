/*
 * Describes one attribute definition as stored through SQLite: category and property names, each
 * in an internal and a user-facing form, plus a numeric value type. It also gives several ways to
 * compare and hash such definitions. Hash and equals use all five fields; HashInternal and
 * equals_internal drop both display names; HashByFlags and equals(other, flags) drop whichever
 * name fields the flags select. Each hash is paired with the equality that reads the same fields,
 * and StrictComparer and InternalComparer package these pairs for dictionaries and sets. The
 * remaining members map value_type onto the ValueType enum and onto the search-condition types of
 * Project.Props5.Search.
 */
namespace ralveto.db
{
    using System;
    using System.Collections.Generic;
    using SQLite;

    public class AttribBase
    {
        public string category_name { get; set; }
        public string category_display_name { get; set; }
        public string name { get; set; }
        public string display_name { get; set; }
        public int value_type { get; set; }

        /// <summary>
        /// Marked Ignore so that SQLite stores only the int column. Any int casts through, so a
        /// stored number with no enum name still reads back as that raw value.
        /// </summary>
        [SQLite.Ignore]
        public ValueType value_type_enum { get => (ValueType)value_type; set => value_type = (int)value; }

        /// <summary>
        /// Copies the five stored fields; other must not be null. Every other member of the class
        /// is computed from these fields.
        /// </summary>
        public void CopyFrom(AttribBase other)
        {
            category_name = other.category_name;
            category_display_name = other.category_display_name;
            name = other.name;
            display_name = other.display_name;
            value_type = other.value_type;
        }

        /// <summary>
        /// Feeds all five fields into vim.Hash from seed 0 in a fixed order, and Ignore keeps the
        /// result out of the table. Reordering the Update calls changes every hash value.
        /// </summary>
        [SQLite.Ignore]
        public long Hash
        {
            get
            {
                var state = vim.Hash.Reset(0);
                state.Update(category_name);
                state.Update(category_display_name);
                state.Update(name);
                state.Update(display_name);
                state.Update(value_type);
                return (long)state.Get();
            }
        }

        /// <summary>
        /// Covers only the internal names and the type, so two attributes that differ only in
        /// display names hash alike, matching equals_internal.
        /// </summary>
        [SQLite.Ignore]
        public long HashInternal
        {
            get
            {
                var state = vim.Hash.Reset(0);
                state.Update(category_name);
                state.Update(name);
                state.Update(value_type);
                return (long)state.Get();
            }
        }

        /// <summary>
        /// Seeds the hash with the flag bits, so the same fields hashed under different flag sets
        /// generally give different values. With None it runs the same seed and Update sequence as
        /// Hash. Example: flags 0b0101 skip category_display_name and display_name, and hash
        /// category_name, name and value_type from seed 5.
        /// </summary>
        public long HashByFlags(FlagsEnum flags)
        {
            var state = vim.Hash.Reset((ulong)flags);
            if ((flags & FlagsEnum.IgnoreCategoryInternalName) == 0) state.Update(category_name);
            if ((flags & FlagsEnum.IgnoreCategoryUserName) == 0) state.Update(category_display_name);
            if ((flags & FlagsEnum.IgnorePropertyInternalName) == 0) state.Update(name);
            if ((flags & FlagsEnum.IgnorePropertyUserName) == 0) state.Update(display_name);
            state.Update(value_type);
            return (long)state.Get();
        }

        /// <summary>
        /// Always checks value_type first, then only the name fields the flags leave in, which are
        /// the same fields HashByFlags hashes. The static string.Equals compares ordinally and
        /// treats two nulls as equal.
        /// </summary>
        public bool equals(AttribBase other, FlagsEnum flags)
        {
            if (value_type != other.value_type) return false;
            if ((flags & FlagsEnum.IgnorePropertyUserName) == 0 && !string.Equals(display_name, other.display_name)) return false;
            if ((flags & FlagsEnum.IgnorePropertyInternalName) == 0 && !string.Equals(name, other.name)) return false;
            if ((flags & FlagsEnum.IgnoreCategoryInternalName) == 0 && !string.Equals(category_name, other.category_name)) return false;
            if ((flags & FlagsEnum.IgnoreCategoryUserName) == 0 && !string.Equals(category_display_name, other.category_display_name)) return false;
            return true;
        }

        /// <summary>
        /// Behaves like equals with FlagsEnum.None; other must not be null.
        /// </summary>
        public bool equals(AttribBase other)
        {
            if (value_type != other.value_type) return false;
            if (!string.Equals(display_name, other.display_name)) return false;
            if (!string.Equals(name, other.name)) return false;
            if (!string.Equals(category_name, other.category_name)) return false;
            if (!string.Equals(category_display_name, other.category_display_name)) return false;
            return true;
        }

        /// <summary>
        /// Ignores both display names, pairing with HashInternal.
        /// </summary>
        public bool equals_internal(AttribBase other)
        {
            if (value_type != other.value_type) return false;
            if (!string.Equals(name, other.name)) return false;
            if (!string.Equals(category_name, other.category_name)) return false;
            return true;
        }

        /// <summary>
        /// True for the listed types. Aliases share their numbers, so Text and Description also
        /// count, while String (16) and every value from 100 up return false.
        /// </summary>
        [Ignore] public bool IsNeddedValueTable => value_type_enum switch
        {
            ValueType.IdentifierString or ValueType.DisplayString or
            ValueType.Point2D or ValueType.Point3D or ValueType.SceneNode or ValueType.Binary => true,
            _ => false,
        };

        // These types use double for values storage.
        [Ignore] public bool IsDouble => value_type_enum switch
        {
            ValueType.Double or ValueType.DoubleLength or ValueType.DoubleArea or
            ValueType.DoubleVolume or ValueType.DoubleAngle => true,
            _ => false,
        };

        /// <summary>
        /// Each call builds a new NameType from the internal and display category names.
        /// PropertyAsNameType does the same for the property names.
        /// </summary>
        public Project.Props5.Search.PropertyCondition.NameType CategoryAsNameType
        {
            get { return new Project.Props5.Search.PropertyCondition.NameType(category_name, category_display_name); }
        }

        public Project.Props5.Search.PropertyCondition.NameType PropertyAsNameType
        {
            get { return new Project.Props5.Search.PropertyCondition.NameType(name, display_name); }
        }

        /// <summary>
        /// Any value of 10 or less, negatives included, is cast to TypeEnum unchanged, and anything
        /// higher maps to None. Example: 9 (DoubleArea) becomes TypeEnum value 9, while 12
        /// (Point3D) becomes None.
        /// </summary>
        public Project.Props5.Search.PropertyCondition.DataType.TypeEnum ValueTypeAsDataTypeEnum
        {
            get
            {
                int value = this.value_type;
                return (value <= 10)
                    ? (Project.Props5.Search.PropertyCondition.DataType.TypeEnum)value
                    : Project.Props5.Search.PropertyCondition.DataType.TypeEnum.None;
            }
        }

        /// <summary>
        /// Returns false when either side is null, even when both are, and has no same-reference
        /// shortcut. The hash is Hash folded to int, so equal attributes always get equal codes.
        /// </summary>
        public class StrictComparer : IEqualityComparer<AttribBase>
        {
            public bool Equals(AttribBase? left, AttribBase? right) => left is not null && right is not null && left.equals(right);
            public int GetHashCode(AttribBase value) => value.Hash.GetHashCode();
        }

        /// <summary>
        /// Matches on internal names and type only, and checks for the same reference first. Two
        /// nulls still compare unequal.
        /// </summary>
        public class InternalComparer : IEqualityComparer<AttribBase>
        {
            public bool Equals(AttribBase? left, AttribBase? right) => left is not null && right is not null && (ReferenceEquals(left, right) || left.equals_internal(right));
            public int GetHashCode(AttribBase value) => value.HashInternal.GetHashCode();
        }

        /// <summary>
        /// The bits combine. Each set bit removes one name field from HashByFlags and equals, and
        /// value_type is always compared.
        /// </summary>
        [Flags]
        public enum FlagsEnum
        {
            None = 0,
            IgnoreCategoryUserName = 0b00000001,
            IgnoreCategoryInternalName = 0b00000010,
            IgnorePropertyUserName = 0b00000100,
            IgnorePropertyInternalName = 0b00001000,
        }

        /*
        Standard rvt:per-element properties without Varied Property Table (aka Instance attributes).
            0:  None
            1:  Int64
            2:  Double
            3:  Bool
            4:  IdentifierString
            5:  DisplayString
            6:  DateTime
            7:  Length
            8:  Angle
            9:  Area
            10: Volume
            11: Point2d (point2d_t)
            12: Point3d (point3d_t)
            13: ReferenceId = 13
            14: SceneNode
            15: Binary
         */
        public enum ValueType
        {
            None = 0,                     // a property with name & category; but without any value or unit
            Int64 = 1,                 // any integer-valued property
            Double = 2,                // any double-valued property
            Bool = 3,                  // boolean property
            IdentifierString = 4,        // a string from a pre-defined set of identifiers (-> EnumName)
            DisplayString = 5,           // a string that's NOT from a pre-defined set of identifiers (-> EnumName)
            DateTime = 6,                // a timestamp property
            Point2D = 11,                 // a 2D vector property
            Point3D = 12,                 // a 3D vector property
            ReferenceId = 13,               // a property referencing another Rvt instance given its UniqueId
            SceneNode = 14,
            Binary = 15,                  // BLOB
            /// <summary>
            /// Numbered 7 to 10 even though they are declared after 15; IsDouble groups them with
            /// Double.
            /// </summary>
            DoubleLength = 7,            // {Double}UnitsId+Double          = 7 length
            DoubleAngle = 8,             // {Double}UnitsId+Double          = 8 angle
            DoubleArea = 9,              // {Double}UnitsId+Double          = 9 area
            DoubleVolume = 10,            // {Double}UnitsId+Double          = 10 volume
            /// <summary>
            /// Every name after String is an alias that reuses a number declared above, so switch
            /// cases and comparisons cannot tell an alias from its base value.
            /// </summary>
            String = 16,                  // a plain string property (vimexp.EntityExport's native properties)
            // Names the AutoCAD plug-in (041 AutoCADEntityExport) uses.
            Integer = Int64, Length = DoubleLength, Area = DoubleArea, Volume = DoubleVolume, Boolean = Bool,
            Real = Double, // the Tekla plug-in (012)
            DOUBLE = Double, DOUBLE_AREA = DoubleArea, DOUBLE_VOLUME = DoubleVolume, DOUBLE_DISTANCE = DoubleLength, // the Inventor plug-in (046)
            // Names the Revit plug-in (045 RevitEntityExport) uses; a View value refers to another element.
            Text = DisplayString, Number = Double, Angle = DoubleAngle, View = ReferenceId,
            // the viewer's (047/044) names; its operator table lists Int/Short/Byte/Explicit/AutoIndex/Geometry/Secret beside Long, so those are values of their own
            Long = Int64, Float = Double, boolean = Bool, STRING = String, Description = DisplayString, Date = DateTime, Datetime = DateTime, Time = DateTime,
            none = None, NoValue = None, NotSet = None, Unknown = None, Linear = DoubleLength, Meter = DoubleLength, Angular = DoubleAngle,
            Reference = ReferenceId, Vector3 = Point3D, VALUE_TYPE_LENGTH = DoubleLength, VALUE_TYPE_ANGLE = DoubleAngle, VALUE_TYPE_AREA = DoubleArea,
            VALUE_TYPE_VOLUME = DoubleVolume, VALUE_TYPE_BOOLEAN = Bool, VALUE_TYPE_DATE = DateTime, VALUE_TYPE_DOUBLE = Double,
            vt_Angle = DoubleAngle, vt_Boolean = Bool, vt_CubicFeets = DoubleVolume, vt_SquareFeets = DoubleArea, vt_Feets = DoubleLength,
            vt_DateTime = DateTime, vt_Double = Double, vt_Int64 = Int64, vt_String = String,
            Enum = IdentifierString, // the viewer's clash grouping (a value from the attribute's enum)
            /// <summary>
            /// Int is 100 and the names after it count up from there: Short is 101, Byte 102, and
            /// so on through vt_MultilineString at 108. None of these is in IsNeddedValueTable or
            /// IsDouble, and all exceed 10, so ValueTypeAsDataTypeEnum maps them to None.
            /// </summary>
            Int = 100, Short, Byte, Explicit, AutoIndex, Geometry, Secret, GeoDimension, vt_MultilineString,
        }
    }
}
