using System;

using Autodesk.ProcessPower.ProjectManager.SymbolPicklists;

namespace Autodesk.ProcessPower.ProjectManager;

/// <summary>
/// A collection of PnPPicklists.
/// </summary>
public class PnPPicklistCollection : PnPGenericNamedCollection<PnPPicklist>
{
    /// <summary>
    /// The project to which this collection of Picklists belongs.
    /// </summary>
    private Project m_owner;

    /// <summary>
    /// Constructor.
    /// </summary>
    private PnPPicklistCollection()
    {
        m_owner = null;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="owner">The project to which this collection belongs.</param>
    internal PnPPicklistCollection(Project owner)
    {
        m_owner = owner;
    }

    /// <summary>
    /// Adds an item to this collection.
    /// </summary>
    /// <param name="item"></param>
    public override void Add(PnPPicklist item)
    {
        // The helper's view of the picklist and its runtime type must agree. The owner must be set
        // and the name must be non-empty; otherwise the add throws before any storage.
        bool isSymbolPicklist = PnPSymbolPicklistHelper.IsSymbolPicklist(item);
        bool isRegularPicklist = item is PnPSymbolPicklist;

        if (isRegularPicklist != isSymbolPicklist || m_owner == null || string.IsNullOrEmpty(item.Name))
        {
            throw new Exception(LocalResources.IDS_ERR_COLLECTION_ADD);
        }

        int nResult = -1;
        // Symbol picklists are stored from their class, column and style. Storage derives the name
        // from those, so item.Name is not passed.
        if (isRegularPicklist)
        {
            PnPSymbolPicklist picklist = (PnPSymbolPicklist)item;
            nResult = m_owner.AddSymbolSelectPicklist(picklist.Class, picklist.Column, picklist.Style, picklist.IsReadOnly);
        }
        else
        {
            nResult = m_owner.AddPicklist(item.Name, item.DisplayName, item.Type, item.IsReadOnly);
        }

        // A row id below 0 means storage refused the picklist, and it is not added to the
        // collection.
        if (nResult > -1)
        {
            // The row id is set before the picklist joins the collection so that its setters can
            // write to storage at once.
            item.RowId = nResult;
            base.Add(item);
        }
        else
        {
            throw new Exception(LocalResources.IDS_ERR_COLLECTION_ADD);
        }
    }

    /// <summary>
    /// Adds a Picklist to this collection.
    /// </summary>
    /// <param name="item">The Picklist to add.</param>
    /// <param name="bSuppressStorage">Whether to suppress storage.</param>
    internal void Add(PnPPicklist item, bool bSuppressStorage)
    {
        try
        {
            if (!bSuppressStorage)
            {
                Add(item);
            }
            else
            {
                // Loading path: the picklist goes into the collection without a database write,
                // and its row id is left as it is.
                base.Add(item);
            }
        }
        catch (SystemException)
        {
            // ignore normal exceptions
        }
    }

    /// <summary>
    /// Adds a new regular Picklist to this collection.
    /// </summary>
    /// <param name="strName">The name of the Picklist to add.</param>
    /// <param name="strDisplayName">The display name of the Picklist to add.</param>
    public PnPPicklist Add(string strName, string strDisplayName)
    {
        PnPPicklist picklist = null;
        // Returns null when no provider is registered for the regular type.
        PicklistProvider picklistProvider = Owner.PicklistProvidersManager.Find(Project.PicklistRegular);
        if (picklistProvider != null)
        {
            picklist = picklistProvider.CreateInstance(Project.PicklistRegular, strName, strDisplayName, false, -1);
            // Throws if storage refuses the picklist; the picklist is then not returned.
            Add(picklist);
        }
        return picklist;
    }

    /// <summary>
    /// Adds a symbol Picklist to this collection.
    /// </summary>
    /// <param name="strClass">Class to which this Picklist will apply.</param>
    /// <param name="strColumn">Object class property to which this Picklist will apply.</param>
    /// <param name="strStyle">List of applicable symbol styles for this Picklist.</param>
    /// <returns>The newly created symbol Picklist.</returns>
    public PnPSymbolPicklist Add(string strClass, string strColumn, string strStyle)
    {
        PnPSymbolPicklist picklist = null;
        PicklistProvider picklistProvider = Owner.PicklistProvidersManager.Find(Project.PicklistSymbol);
        if (picklistProvider != null)
        {
            // The name is derived the same way the symbol picklist constructor derives it, so both
            // paths give the same name for a class and column.
            string strName = PnPSymbolPicklistHelper.GetPicklistName(strClass, strColumn);
            picklist = (PnPSymbolPicklist)picklistProvider.CreateInstance(Project.PicklistSymbol, strName, string.Empty, false, -1);

            // Class, column and style must be set before Add, because Add passes them to storage.
            picklist.Column = strColumn;
            picklist.Class = strClass;
            picklist.Style = strStyle;

            Add(picklist);
        }
        return picklist;
    }

    /// <summary>
    /// Removes the given PnPPicklist from this collection.
    /// </summary>
    /// <param name="item">The item to remove.</param>
    /// <returns>True if successful, false otherwise.</returns>
    public override bool Remove(PnPPicklist item)
    {
        bool isSymbolPicklist = PnPSymbolPicklistHelper.IsSymbolPicklist(item);
        bool isRegularPicklist = item is PnPSymbolPicklist;

        if (isRegularPicklist != isSymbolPicklist || m_owner == null)
        {
            return false;
        }

        // The database removal comes first. On failure, the collection and the rules are left
        // unchanged.
        bool bSuccess = m_owner.RemovePickList(item.Name);

        if (bSuccess)
        {
            // A symbol picklist's class rule shares its name and is removed along with the
            // picklist.
            if (isRegularPicklist && m_owner.Rules.Contains(item.Name))
            {
                m_owner.Rules.Remove(item.Name);
            }

            bSuccess = base.Remove(item);
            // The row id is reset so later property writes on the detached picklist fail and roll
            // back.
            item.RowId = -1;
        }

        return bSuccess;
    }

    /// <summary>
    /// Removes the Picklist from this collection corresponding to the given name.
    /// </summary>
    /// <param name="strName">The name of the Picklist to remove.</param>
    /// <returns>True if successful, false if otherwise.</returns>
    public override bool Remove(string strName)
    {
        bool bSuccess = false;
        try
        {
            // An unknown name makes the indexer throw, and the catch turns that into false.
            PnPPicklist item = this[strName];
            bSuccess = Remove(item);
        }
        catch
        {
            // ignore if exception
        }

        return bSuccess;
    }

    /// <summary>
    /// Clears all the Picklists from this collection.
    /// </summary>
    public override void Clear()
    {
        foreach (PnPPicklist item in new System.Collections.Generic.List<PnPPicklist>(this))
        {
            Remove(item);
        }
    }

    /// <summary>
    /// Gets the project to which this collection belongs.
    /// </summary>
    public Project Owner
    {
        get
        {
            return m_owner;
        }
    }
}
