using System;
using System.Collections.Generic;
using System.Collections;

using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Represents a Picklist for the project. Items are stored by their values.
    /// </summary>
    public class PnPPicklist : PnPCollectionItem, ICollection<PnPPicklistItem>, IEnumerable<PnPPicklistItem>, IEnumerable
    {
        /// <summary>
        /// The Picklist's DisplayName (Key) that is displayed to the user.
        /// </summary>
        protected string m_strDisplay;

        /// <summary>
        /// For arx shared purpose. -1 if not yet created in db.
        /// </summary>
        protected int m_nRowId;

        /// <summary>
        /// The Picklist's Type.
        /// </summary>
        protected string m_strType;

        /// <summary>
        /// Whether this Picklist is read-only or not.
        /// </summary>
        protected bool m_bReadOnly;

        /// <summary>
        /// Whether the text may be edited.
        /// </summary>
        protected bool m_bAllowTextEdit;

        /// <summary>
        /// Whether the descriptions are displayed.
        /// </summary>
        protected bool m_bDisplayDescription;

        /// <summary>
        /// The display data.  The key is the value, the value is the picklist item object.
        /// </summary>
        protected SortedList<string, PnPPicklistItem> m_items;

        /// <summary>
        /// Constructor. Sets the type and display name to empty strings.
        /// </summary>
        protected PnPPicklist()
        {
            // The parameterless constructor sets only the defaults below; a row id of -1 marks a
            // picklist that has no row in the database yet.
            m_strType = string.Empty;
            m_strDisplay = string.Empty;

            m_bAllowTextEdit = true;
            m_bDisplayDescription = true;
            
            m_bReadOnly = false;            
            m_nRowId = -1;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="strName">The name of this picklist.</param>
        protected internal PnPPicklist(string strName) : base(strName)
        {
            m_strType = Project.PicklistRegular;
            m_strDisplay = string.Empty;
            // Items are keyed by value and ordered by PnPPicklistValueComparer. Index order
            // follows that comparer, and values the comparer treats as equal count as duplicates.
            m_items = new SortedList<string, PnPPicklistItem>(new PnPPicklistValueComparer());
            m_nRowId = -1;
            m_bReadOnly = false;
            m_bAllowTextEdit = true;
            m_bDisplayDescription = true;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="strName">The name of this picklist.</param>
        /// <param name="strDisplay">The displayed Picklist's name.</param>
        /// <param name="strType">The Picklist's type.</param>
        protected internal PnPPicklist(string strName, string strDisplay, string strType) : base(strName)
        {
            m_strType = strType;
            m_strDisplay = strDisplay;
            m_items = new SortedList<string, PnPPicklistItem>(new PnPPicklistValueComparer());
            m_nRowId = -1;
            m_bReadOnly = false;
            m_bAllowTextEdit = true;
            m_bDisplayDescription = true;
        }

        /// <summary>
        /// Gets the Project to which this Picklist belongs.
        /// </summary>
        public Project Project
        {
            get
            {
                // The project is reached through the owning collection. It is null while the
                // picklist is in no PnPPicklistCollection, and the storage-backed subclasses check
                // for that before writing.
                PnPPicklistCollection owner = Owner as PnPPicklistCollection;
                if (owner == null)
                    return null;

                return owner.Owner;
            }
        }

        /// <summary>
        /// Gets the number of items in this Picklist.
        /// </summary>
        public virtual int Count
        {
            get
            {
                return m_items.Count;
            }
        }

        /// <summary>
        /// Instantiates a picklist item.
        /// </summary>
        /// <param name="strValue">The value of the item to create.</param>
        /// <param name="strDesc">The description of the item to create.</param>
        /// <returns>PnPPicklistItem</returns>
        public virtual PnPPicklistItem MakePicklistItem(string strValue, string strDesc)
        {
            return new PnPPicklistItem(strValue, strDesc);
        }

        /// <summary>
        /// Gets or sets whether the text may be edited.
        /// </summary>
        public virtual bool AllowTextEdit
        {
            get
            {
                return m_bAllowTextEdit;
            }
            set
            {
                m_bAllowTextEdit = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the descriptions are displayed.
        /// </summary>
        public virtual bool DisplayDescription
        {
            get
            {
                return m_bDisplayDescription;
            }
            set
            {
                m_bDisplayDescription = value;
            }
        }

        /// <summary>
        /// Adds a Picklist item to this Picklist.
        /// </summary>
        /// <param name="item">The item to be added.</param>
        public virtual void Add(PnPPicklistItem item)
        {
            // Null and empty values are rejected here. SortedList.Add also throws
            // ArgumentException when a value already exists.
            if (item == null)
                throw new ArgumentNullException();

            if (string.IsNullOrEmpty(item.Value))
                throw new ArgumentException();

            // Owner is set only after the insert succeeds, so a rejected item keeps its old owner.
            m_items.Add(item.Value, item);
            item.Owner = this;
        }

        /// <summary>
        /// Adds a value-item pair to this Picklist.
        /// </summary>
        /// <param name="strValue">The value to be added.</param>
        /// <param name="strDesc">The description of the item to add.</param>
        /// <returns></returns>
        public virtual PnPPicklistItem Add(string strValue, string strDesc)
        {
            // Goes through MakePicklistItem so subclasses get their own item type. Unlike
            // Add(PnPPicklistItem), it does not check for an empty value.
            PnPPicklistItem item = MakePicklistItem(strValue, strDesc);
            AddItem(strValue, item);

            return item;
        }

        /// <summary>
        /// Adds a value-item pair to this Picklist.
        /// </summary>
        /// <param name="name">The value to be added.</param>
        /// <param name="item">The item to be added.</param>
        protected void AddItem(string name, PnPPicklistItem item)
        {
            // Skips the null and empty checks and any storage. The key is the given name, not
            // item.Value.
            m_items.Add(name, item);
            item.Owner = this;
        }

        /// <summary>
        /// Internal API to add a Picklist item to this Picklist.
        /// </summary>
        /// <param name="strValue">Value to add</param>
        /// <param name="strDesc">Description of the value</param>
        /// <param name="bSuppressStorage">Whether to suppress storage</param>
        /// <returns>The value associated with this item.</returns>
        internal virtual PnPPicklistItem Add(string strValue, string strDesc, bool bSuppressStorage)
        {
            return null;
        }

        /// <summary>
        /// Clears all the items from this Picklist.
        /// </summary>
        public virtual void Clear()
        {
            foreach (PnPPicklistItem item in new List<PnPPicklistItem>(this))
            {
                Remove(item);
            }
        }

        /// <summary>
        /// Checks to see if the specified item is contained within this Picklist's item collection.
        /// </summary>
        /// <param name="item">The item for which to search.</param>
        /// <returns>True if the item is in the collection, false if otherwise.</returns>
        public virtual bool Contains(PnPPicklistItem item)
        {
            // Compares stored items with the given item, visiting the values one by one; it does
            // not look up the key.
            return m_items.ContainsValue(item);
        }

        /// <summary>
        /// Checks to see if the specified value is contained within this Picklist's item collection.
        /// </summary>
        /// <param name="strValue">The value for which to search in the item collection.</param>
        /// <returns></returns>
        public virtual bool Contains(string strValue)
        {
            // The lookup uses the picklist's value comparer.
            return m_items.ContainsKey(strValue);
        }

        /// <summary>
        /// Copies the item values to a given PnPPicklistItem array.
        /// </summary>
        /// <param name="array">The array where items are to be copied to.</param>
        /// <param name="arrayIndex">The index within the output array,
        /// where copied items are to start on the destination array.</param>
        public virtual void CopyTo(PnPPicklistItem[] array, int arrayIndex)
        {
            // Copies in the comparer's sort order. SortedList throws if the array is too small
            // from arrayIndex onward.
            m_items.Values.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes the given item from this Picklist's item collection.
        /// </summary>
        /// <param name="item">The item to remove.</param>
        /// <returns>True if successful, false if otherwise.</returns>
        public virtual bool Remove(PnPPicklistItem item)
        {
            // Removes the entry whose key equals item.Value, so a different object with the same
            // value is removed as well. A null item throws NullReferenceException.
            bool bRes = m_items.Remove(item.Value);

            // The owner is cleared only when an entry was actually removed.
            if (bRes)
            {
                item.Owner = null;
            }

            return bRes;
        }

        /// <summary>
        /// Removes the given item from this Picklist's item collection.
        /// </summary>
        /// <param name="strValue">The value corresponding to the item that is to be removed.</param>
        /// <returns>True if successful, false if otherwise.</returns>
        public virtual bool Remove(string strValue)
        {
            bool bRes = false;

            try
            {
                // The string indexer throws KeyNotFoundException for an unknown value. The catch
                // turns that into false, and it also turns any exception from an overridden Remove
                // into false.
                bRes = Remove(this[strValue]);
            }
            catch // ignore exceptions if any
            {
                bRes = false;
            }

            return bRes;
        }

        /// <summary>
        /// Gets or sets the ReadOnly flag (whether or not this Picklist is read only).
        /// </summary>
        public virtual bool IsReadOnly
        {
            set
            {
                m_bReadOnly = value;
            }
            get
            {
                return m_bReadOnly;
            }
        }

        /// <summary>
        /// Gets the enumerator for the collection.
        /// </summary>
        /// <returns>Enumerator where the items are PnPPicklistItems</returns>
        public virtual IEnumerator<PnPPicklistItem> GetEnumerator()
        {
            return GetItemsEnumerator();
        }

        /// <summary>
        /// Implements the non-generic enumerator.
        /// </summary>
        /// <returns>An enumerator where the items are PnPPicklistItems.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetItemsEnumerator();
        }

        /// <summary>
        /// Gets the enumerator for the collection.
        /// </summary>
        /// <returns>Enumerator where the items are PnPPicklistItems</returns>
        protected internal IEnumerator<PnPPicklistItem> GetItemsEnumerator()
        {
            // Enumerates the values in comparer order.
            return m_items.Values.GetEnumerator();
        }

        /// <summary>
        /// Gets the Picklist item stored at the specified index.
        /// </summary>
        /// <param name="index">Index of the item to be retrieved.</param>
        /// <returns>The item at the specified index.</returns>
        public virtual PnPPicklistItem this[int index]
        {
            get
            {
                // The index counts positions in the comparer's sort order, not insertion order. An
                // index out of range throws ArgumentOutOfRangeException.
                return (PnPPicklistItem)m_items.Values[index];
            }
        }

        /// <summary>
        /// Gets the Picklist item stored at the specified index.
        /// </summary>
        /// <param name="strValue">Value corresponding to the item to be retrieved.</param>
        /// <returns>The item at the specified index.</returns>
        public virtual PnPPicklistItem this[string strValue]
        {
            get
            {
                // Throws KeyNotFoundException when no item has this value.
                return (PnPPicklistItem)m_items[strValue];
            }
        }

        /// <summary>
        /// Gets or sets the name that is displayed to the user of the spreadsheet editor for this picklist.
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                return m_strDisplay;
            }
            set
            {
                m_strDisplay = value;
            }
        }        

        /// <summary>
        /// Gets or sets the type of this Picklist.
        /// </summary>
        public virtual string Type
        {
            get
            {
                return m_strType;
            }
            set
            {
                m_strType = value;
            }
        }
        
        /// <summary>
        /// Internal API: This rowid is an index in the DataLinks DB that allows fast access to this picklist, when
        /// work is done on multiple objects (like when executing rules).
        /// </summary>
        protected internal int RowId
        {
            get
            {
                // -1 until the collection stores the picklist and assigns the row id.
                return m_nRowId;
            }
            set
            {
                m_nRowId = value;
            }
        }        
    }
}
