/*
 * Two value types serve as keys for grouping and selecting sheets. SheetCategoryValue wraps a
 * parameter value as text, an integer or a blank, with an order that puts blanks last and compares
 * integers by number. SheetInfo identifies a sheet by element id plus either its document name or
 * its Document object, and the static useDocName flag picks which one it uses. SheetFromSet pairs
 * a view with an optional sheet.
 */
using System;
using Autodesk.Revit.DB;
using PellaTia;

namespace GarveNia.SheetWindow.Info;

public readonly struct SheetCategoryValue : IComparable<SheetCategoryValue>, IEquatable<SheetCategoryValue>
{
    private readonly EType _type;
    private readonly int _intValue;
    public string Value { get; }
    /// <summary>
    /// Display text shared by all blank values, built from the localized Resources.None string.
    /// </summary>
    private static string BlankString { get; } = $"<{Resources.None}>";

    /// <summary>
    /// Null, empty or whitespace-only input becomes the None type showing BlankString, so different
    /// blank inputs are all equal.
    /// </summary>
    public SheetCategoryValue(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            _type = EType.String;
            Value = value;
        }
        else
        {
            _type = EType.None;
            Value = BlankString;
        }

        _intValue = 0;
    }

    /// <summary>
    /// Keeps the number for numeric ordering; Value holds invariant-culture text, so -5 shows as
    /// "-5" on any locale.
    /// </summary>
    public SheetCategoryValue(int value)
    {
        _type = EType.Integer;
        _intValue = value;
        Value = _intValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
    }

    /// <summary>
    /// None sorts after everything and equals only None. Two integers compare by number, so 9 comes
    /// before 10. Any other pair compares Value ordinally, so integer 10 against the string "9"
    /// puts "10" first.
    /// </summary>
    public int CompareTo(SheetCategoryValue other)
    {
        if (_type == EType.None)
        {
            return other._type == EType.None ? 0 : 1;
        }

        if (other._type == EType.None)
        {
            return -1;
        }

        if (_type == other._type && _type == EType.Integer)
        {
            return _intValue.CompareTo(other._intValue);
        }

        return string.CompareOrdinal(Value, other.Value);
    }

    public override int GetHashCode()
    {
        // Mixes the three fields with a multiplier of 37. Equal values always agree on all three,
        // because None and integer values derive Value and _intValue the same way each time.
        int h = unchecked(17 * 37);

        h = (h + (Value == null ? 0 : Value.GetHashCode())) * 37;
        h = (h + _type.GetHashCode()) * 37;
        h = h + _intValue.GetHashCode();

        return h;
    }

    public override bool Equals(object other)
    {
        return other is SheetCategoryValue && Equals((SheetCategoryValue)other);
    }

    /// <summary>
    /// Values of different types never match, so integer 5 and the string "5" are unequal.
    /// </summary>
    public bool Equals(SheetCategoryValue other)
    {
        if (_type != other._type)
        {
            return false;
        }

        if (_type == EType.None)
        {
            return true;
        }

        if (_type == EType.Integer)
        {
            return _intValue == other._intValue;
        }

        return Value == other.Value;
    }

    /// <summary>
    /// The shared blank value; it goes through the string constructor, so its type is None.
    /// </summary>
    public static SheetCategoryValue None = new (null);
}

internal struct SheetFromSet
{
    public View Item { get; set; }
    public ViewSheet? Sheet { get; set; }
}

internal struct SheetInfo : IEquatable<SheetInfo>
{
    /// <summary>
    /// Read by the constructors, GetHashCode and Equals alike. Changing it while instances sit in a
    /// hashed collection changes how those instances hash and compare.
    /// </summary>
    internal static bool useDocName = true;
    internal string DocName => _docName;
    private string? _docName;
    internal Document Doc;
    internal int Id;

    /// <summary>
    /// The document name is captured only while useDocName is set; otherwise identity rests on the
    /// Document object.
    /// </summary>
    internal SheetInfo(ViewSheet sheet)
    {
        Id = sheet.Id.IntegerValue;
        Doc = sheet.Document;
        if (useDocName)
        {
            _docName = Doc.GetDocName();
        }
        else
        {
            _docName = null;
        }
    }

    internal SheetInfo(int id, Document doc)
    {
        Id = id;
        Doc = doc;
        if (useDocName)
        {
            _docName = Doc.GetDocName();
        }
        else
        {
            _docName = null;
        }
    }

    /// <summary>
    /// Identity from a stored name with no Document, as FillTreeSelection builds from saved export
    /// parameters; with useDocName off these compare by id alone against other Doc-less values.
    /// </summary>
    internal SheetInfo(int id, string docName)
    {
        Id = id;
        _docName = docName;
        Doc = null;
    }

    internal SheetInfo(int id)
    {
        Id = id;
        _docName = null;
        Doc = null;
    }

    /// <summary>
    /// The hash is the id hash plus the hash of whichever of name or Document the flag selects; a
    /// null name or Document adds 0.
    /// </summary>
    public override int GetHashCode()
    {
        return useDocName
            ? Id.GetHashCode() + (_docName != null ? _docName.GetHashCode() : 0)
            : Id.GetHashCode() + (Doc != null ? Doc.GetHashCode() : 0);
    }

    public override bool Equals(object obj)
    {
        return obj is SheetInfo && Equals((SheetInfo)obj);
    }

    /// <summary>
    /// With names, ids and names must match, and two null names count as equal. Without names, the
    /// Document objects are compared instead.
    /// </summary>
    public bool Equals(SheetInfo other)
    {
        if (useDocName)
        {
            return Id == other.Id && string.Equals(_docName, other._docName);
        }

        if (Id != other.Id)
        {
            return false;
        }

        return Doc == null ? other.Doc == null : Doc.Equals(other.Doc);
    }
}
