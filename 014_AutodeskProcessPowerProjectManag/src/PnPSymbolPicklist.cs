using System;

using Autodesk.ProcessPower.ProjectManager.SymbolPicklists;

namespace Autodesk.ProcessPower.ProjectManager;

/// <summary>
/// Represents a symbol Picklist for the project. A symbol Picklist's values always correspond to an object class and column
/// name, and the display value is always a part's description.
/// </summary>
public class PnPSymbolPicklist : PnPRegularPicklist
{
    /// <summary>
    /// The class to which this symbol Picklist is linked.
    /// </summary>
    protected string m_strClass;

    /// <summary>
    /// The column name this Picklist represents.
    /// </summary>
    protected string m_strColumn;

    /// <summary>
    ///  A list of symbol styles applicable to this Picklist.
    /// </summary>
    protected string m_strStyle;

    /// <summary>
    /// Constructor.
    /// </summary>
    protected PnPSymbolPicklist()
    {
        //Empty
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="strName">The name of this picklist.</param>
    internal PnPSymbolPicklist(string strName) : base(strName)
    {
        // The type is set to symbol inside Initialize, replacing the regular type set by the base
        // constructor.
        Initialize(string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="strClass">Class name to which this symbol picklist will apply.</param>
    /// <param name="strColumn">Column name to which this symbol picklist will apply.</param>
    /// <param name="strStyle">List of styles for this picklist.</param>
    internal PnPSymbolPicklist(string strClass, string strColumn, string strStyle)
        : base(PnPSymbolPicklistHelper.GetPicklistName(strClass, strColumn))
    {
        // The picklist name comes from the class and column through PnPSymbolPicklistHelper, so it
        // does not need to be passed in.
        Initialize(strClass, strColumn, strStyle);
    }

    /// <summary>
    /// Initializes the picklist object.
    /// </summary>
    /// <param name="strClass">Class name to which this symbol picklist will apply.</param>
    /// <param name="strColumn">Column name to which this symbol picklist will apply.</param>
    /// <param name="strStyle">List of styles for this picklist.</param>
    void Initialize(string strClass, string strColumn, string strStyle)
    {
        m_strClass = strClass;
        m_strColumn = strColumn;
        m_strStyle = strStyle;
        // Every symbol picklist is typed as symbol, whichever constructor built it.
        m_strType = Project.PicklistSymbol;
    }

    public override PnPPicklistItem MakePicklistItem(string strValue, string strDesc)
    {
        // Symbol items carry the SymbolName that is written into the class rule.
        return new PnPSymbolPicklistItem(strValue, strDesc);
    }

    /// <summary>
    /// Adds a Picklist item to this Picklist.
    /// </summary>
    /// <param name="item">The item to be added.</param>
    public override void Add(PnPPicklistItem item)
    {
        // Only symbol items are accepted, and only while the picklist belongs to a project.
        if (item is not PnPSymbolPicklistItem symbolItem || Project == null)
        {
            throw new Exception(LocalResources.IDS_ERR_COLLECTION_ADD);
        }

        bool bAdded = false;
        try
        {
            // The value is stored and listed by the regular Add first. The rule case is added
            // after that.
            base.Add(item);
            bAdded = true;
            // The rule is found by this picklist's name. When no such rule exists, the stored value
            // is removed again and the call ends in the throw below.
            if (Project.Rules.Contains(Name))
            {
                ((PnPSwitch)((PnPClassRule)Project.Rules[Name]).Operator).AddCase(new PnPCase(symbolItem.Value,
                    new PnPAssignment(new PnPObjectProperty(PnPObjectProperty.Styles,
                        PnPObjectProperty.GraphicalStyle),
                        new PnPLiteral(symbolItem.SymbolName))));
                // Success returns only after the rule's switch gains a case that maps this value
                // to the item's SymbolName as the graphical style.
                return;
            }
        }
        catch
        {
        }

        if (bAdded)
        {
            try
            {
                base.Remove(item);
            }
            catch
            {
            }
        }

        throw new Exception(LocalResources.IDS_ERR_COLLECTION_ADD);
    }

    /// <summary>
    /// Adds a Picklist item to this Picklist.
    /// </summary>
    /// <param name="item">The item to be added.</param>
    public void Add(PnPSymbolPicklistItem item)
    {
        Add((PnPPicklistItem)item);
    }

    /// <summary>
    /// Adds a value-item pair to this Picklist.
    /// </summary>
    /// <param name="strValue">The value to be added.</param>
    /// <param name="strSymbolName">The symbol name of the item to add.</param>
    /// <returns></returns>
    public override PnPPicklistItem Add(string strValue, string strSymbolName)
    {
        // The second argument is taken as the symbol name; it is passed where MakePicklistItem
        // expects a description.
        return Add(strValue, strSymbolName, false);
    }

    internal override PnPPicklistItem Add(string strValue, string strSymbolName, bool bSuppressStorage)
    {
        PnPPicklistItem item = MakePicklistItem(strValue, strSymbolName);

        try
        {
            if (!bSuppressStorage)
            {
                Add(item);
            }
            else
            {
                // The suppressed path fills only the in-memory list. It writes no row and adds no
                // rule case.
                m_items.Add(strValue, item);
                item.Owner = this;
            }
        }
        catch (SystemException)
        {
            // ignore normal exceptions
        }

        return item;
    }

    /// <summary>
    /// Removes the given item from this Picklist's item collection.
    /// </summary>
    /// <param name="item">The item to remove.</param>
    /// <returns>True if successful, false if otherwise.</returns>
    public override bool Remove(PnPPicklistItem item)
    {
        PnPSymbolPicklistItem symbolItem = item as PnPSymbolPicklistItem;

        // Returns false for non-symbol items or when the picklist has no project, without touching
        // storage.
        if (Project == null || symbolItem == null)
        {
            return false;
        }

        // The rule case is removed only after the database row and the list entry have gone.
        bool bSuccess = base.Remove(item);
        if (bSuccess && Project.Rules.Contains(Name))
        {
            PnPSwitch swt = (PnPSwitch)((PnPClassRule)Project.Rules[Name]).Operator;

            // HasCase is checked first so a value without a rule case is still removed cleanly.
            if (swt.HasCase(symbolItem.Value))
            {
                swt.RemoveCase(symbolItem.Value);
            }
        }

        return bSuccess;
    }

    /// <summary>
    /// Removes the given item from this Picklist's item collection.
    /// </summary>
    /// <param name="item">The item to remove.</param>
    /// <returns>True if successful, false if otherwise.</returns>
    public bool Remove(PnPSymbolPicklistItem item)
    {
        return Remove((PnPPicklistItem)item);
    }

    /// <summary>
    /// Gets the Picklist item stored at the specified index.
    /// </summary>
    /// <param name="index">Index of the item to be retrieved.</param>
    /// <returns>The item at the specified index.</returns>
    public new PnPSymbolPicklistItem this[int index]
    {
        get
        {
            // Throws InvalidCastException if a non-symbol item was stored through a base-class
            // reference.
            return (PnPSymbolPicklistItem)base[index];
        }
    }

    /// <summary>
    /// Gets the Picklist item stored at the specified index.
    /// </summary>
    /// <param name="strValue">Value corresponding to the item to be retrieved.</param>
    /// <returns>The item at the specified index.</returns>
    public new PnPSymbolPicklistItem this[string strValue]
    {
        get
        {
            return (PnPSymbolPicklistItem)base[strValue];
        }
    }

    /// <summary>
    /// Gets or sets the class to which this symbol Picklist is linked.
    /// </summary>
    public string Class
    {
        get
        {
            return m_strClass;
        }
        set
        {
            m_strClass = value;
        }
    }

    /// <summary>
    /// Gets or sets the column name this Picklist represents.
    /// </summary>
    public string Column
    {
        get
        {
            return m_strColumn;
        }
        set
        {
            m_strColumn = value;
        }
    }

    /// <summary>
    /// Gets or sets the list of symbol styles applicable to this Picklist.
    /// </summary>
    public string Style
    {
        get
        {
            return m_strStyle;
        }
        set
        {
            m_strStyle = value;
        }
    }
}
