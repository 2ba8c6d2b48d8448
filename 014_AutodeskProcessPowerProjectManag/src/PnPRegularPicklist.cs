using System;

using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager;

/// <summary>
/// Represents a regular Picklist for the project. A regular Picklist merely returns its name as the string that is
/// displayed to the user. Items are refrerred to by rowids.
/// </summary>
public class PnPRegularPicklist : PnPPicklist
{
    /// <summary>
    /// Constructor.
    /// </summary>
    protected PnPRegularPicklist()
    {
        //Empty
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="strName">The name of this picklist.</param>
    protected internal PnPRegularPicklist(string strName) : base(strName)
    {
        //Empty
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="strName">The name of this picklist.</param>
    /// <param name="strDisplay">The displayed Picklist's name.</param>
    /// <param name="strType">The type of this Picklist.</param>
    protected internal PnPRegularPicklist(string strName, string strDisplay, string strType) : base(strName, strDisplay, strType)
    {
        //Empty
    }

    /// <summary>
    /// Regular items carry the database row id that Remove uses later.
    /// </summary>
    public override PnPPicklistItem MakePicklistItem(string strValue, string strDesc)
    {
        return new PnPRegularPicklistItem(strValue, strDesc);
    }

    /// <summary>
    /// Adds a Picklist item to this Picklist.
    /// </summary>
    /// <param name="item">The item to be added.</param>
    public override void Add(PnPPicklistItem item)
    {
        if (item == null)
        {
            throw new ArgumentNullException();
        }

        if (string.IsNullOrEmpty(item.Value))
        {
            throw new ArgumentException();
        }

        // The value is written to the database first. It goes into the in-memory list only when
        // storage returns a row id of 0 or more. With no project, or with a negative row id, the
        // add throws.
        if (Project != null)
        {
            int nRowId = Project.AddPickListValue(Name, item.Value,
                    item.Description);
            if (nRowId > -1)
            {
                base.Add(item);
                // The row id is recorded after the item is in the list, for use by Remove.
                item.RowId = nRowId;
                return;
            }
        }

        // This throws plain Exception, which is not a SystemException, so the catch in the
        // three-argument Add lets it through to the caller.
        throw new Exception(LocalResources.IDS_ERR_COLLECTION_ADD);
    }

    /// <summary>
    /// Adds a value-item pair to this Picklist.
    /// </summary>
    /// <param name="strValue">The value to be added.</param>
    /// <param name="strDesc">The description of the item to add.</param>
    /// <returns></returns>
    public override PnPPicklistItem Add(string strValue, string strDesc)
    {
        return Add(strValue, strDesc, false);
    }

    /// <summary>
    /// Internal API to add a Picklist item to this Picklist.
    /// </summary>
    /// <param name="strValue">Value to add</param>
    /// <param name="strDesc">Description of the value</param>
    /// <param name="bSuppressStorage">Whether to suppress storage</param>
    /// <returns>The value associated with this item.</returns>
    internal override PnPPicklistItem Add(string strValue, string strDesc, bool bSuppressStorage)
    {
        PnPPicklistItem item = MakePicklistItem(strValue, strDesc);

        // Only SystemException is swallowed. A duplicate or empty value then returns an item that
        // is not in the list, so a caller that needs it stored should check Contains.
        try
        {
            // Pass true for bSuppressStorage when loading values that already exist in the
            // database; no row is written and no row id is set.
            if (!bSuppressStorage)
            {
                Add(item);
            }
            else
            {
                AddItem(strValue, item);
            }
        }
        catch (SystemException)
        {
            // ignore normal exceptions
        }

        return item;
    }

    /// <summary>
    /// Checks to see if the specified item is contained within this Picklist's item collection.
    /// </summary>
    /// <param name="item">The item for which to search.</param>
    /// <returns>True if the item is in the collection, false if otherwise.</returns>
    public override bool Contains(PnPPicklistItem item)
    {
        return m_items.ContainsValue(item);
    }

    /// <summary>
    /// Removes the given item from this Picklist's item collection.
    /// </summary>
    /// <param name="item">The item to remove.</param>
    /// <returns>True if successful, false if otherwise.</returns>
    public override bool Remove(PnPPicklistItem item)
    {
        // The database row is removed first, by RowId. The in-memory list is left unchanged when
        // the picklist is in no collection or the database removal fails.
        PnPPicklistCollection owner = Owner as PnPPicklistCollection;
        if (owner != null && owner.Owner.RemovePickListValue(item.RowId))
        {
            base.Remove(item);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gets or sets this picklist's name.
    /// </summary>
    public override string Name {
        set
        {
            // string.Compare is case-sensitive, so a change in case alone still writes to storage.
            if (string.Compare(Name, value) == 0)
            {
                return;
            }

            // The new name is set before UpdateStorage because that method writes the current
            // fields. On failure the old name is restored and the setter throws.
            string strName = Name;
            base.Name = value;

            if (!UpdateStorage())
            {
                base.Name = strName;
                throw new Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
            }
        }
    }

    /// <summary>
    /// Gets or sets the name that is displayed to the user of the spreadsheet editor for this picklist.
    /// </summary>
    public override string DisplayName {
        set
        {
            // Same pattern as Name: set first, write, and restore and throw on failure. There is
            // no early return, so storage is written even when the value is unchanged.
            string strDisplayName = m_strDisplay;
            base.DisplayName = value;

            if (!UpdateStorage())
            {
                base.DisplayName = strDisplayName;
                throw new Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
            }
        }
    }

    /// <summary>
    /// Gets or sets the type of this Picklist.
    /// </summary>
    public override string Type {
        set
        {
            // Set, then write; on failure the old type is restored and the setter throws.
            string strType = m_strType;
            base.Type = value;

            if (!UpdateStorage())
            {
                base.Type = strType;
                throw new Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
            }
        }
    }

    /// <summary>
    /// Gets or sets the ReadOnly flag (whether or not this Picklist is read only).
    /// </summary>
    public override bool IsReadOnly {
        set
        {
            // Storage is written only on a real change. Unlike the other setters, the result of
            // UpdateStorage is not checked here, so a failed write leaves the new flag in memory.
            if (m_bReadOnly != value)
            {
                m_bReadOnly = value;
                UpdateStorage();
            }
        }
    }

    /// <summary>
    /// Updates the data in storage to match the current state.
    /// </summary>
    /// <returns>Whether the update was successful.</returns>
    protected virtual bool UpdateStorage()
    {
        bool bSuccess = false;
        // A picklist that is not in a collection, or has no row id, reports failure. Because of
        // this, the Name, DisplayName and Type setters throw and roll back until the picklist has
        // been added to a collection.
        if (Project == null || m_nRowId == -1)
        {
            return bSuccess;
        }

        try
        {
            PnPRow row = Project.DataLinksManager.GetPnPDatabase().Tables[
                    Project.PICKLISTTABLE].Rows.Find(m_nRowId);

            // A row id that matches no row still counts as success; nothing is written in that
            // case.
            if (row != null)
            {
                ((PnPAbstractRow)row)[Project.PICKLISTNAMECOLUMN] = Name;
                ((PnPAbstractRow)row)[Project.PICKLISTDISPLAYNAMECOLUMN] = m_strDisplay;
                ((PnPAbstractRow)row)[Project.PICKLISTTYPECOLUMN] = m_strType;
                ((PnPAbstractRow)row)[Project.PICKLIST_ISREADONLY_COLUMN] = m_bReadOnly;
            }

            // Only an exception during the lookup or the writes makes this return false.
            bSuccess = true;
        }
        catch // ignore exceptions if any
        {
        }

        return bSuccess;
    }
}
