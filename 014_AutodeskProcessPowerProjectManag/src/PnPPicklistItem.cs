/*
 * Manages picklist providers and models editable picklist entries. PnPPicklistProvidersManager
 * maps picklist type names to providers, ignoring case, and starts with a regular and a symbol
 * provider for its project. PnPPicklistItem holds a value, a description, a row id and its owning
 * picklist. PnPRegularPicklistItem writes each edit to the picklist values table through the
 * project's data links, and rolls the edit back with an exception when that fails.
 * PnPSymbolPicklistItem also stores a symbol name and, after the table write, updates the
 * graphical style assigned by the matching case of the owner's class rule.
 */
using System;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
	#region Classes

	//
	// PnPPicklistProvidersManager
	//
	public class PnPPicklistProvidersManager
	{
		#region Public_Methods
		//--------------------------------------------------------------------------------------//
		public void Register(string picklisttype, PicklistProvider provider)
		{
			// Indexer assignment replaces any provider already registered under the same name, in
			// any casing, instead of throwing.
			m_picklistproviders[picklisttype] = provider;
		}
		public bool Unregister(string picklisttype)
		{
			return m_picklistproviders.Remove(picklisttype);
		}
		public PicklistProvider Find(string picklisttype)
		{
			PicklistProvider provider = null;
			// TryGetValue leaves provider null on a miss, so an unknown type yields null.
			m_picklistproviders.TryGetValue(picklisttype, out provider);

			return provider;
		}
		#endregion

		#region Private_Members
		Project																	m_prj;
		System.Collections.Generic.Dictionary<string, PicklistProvider>			m_picklistproviders = null;
		#endregion

		//--------------------------------------------------------------------------------------//
		internal PnPPicklistProvidersManager(Project prj)
		{
			m_prj = prj;
			// Keys are case-insensitive, so "Regular" and "REGULAR" reach the same provider.
			m_picklistproviders = new System.Collections.Generic.Dictionary<string, PicklistProvider>(
				System.StringComparer.InvariantCultureIgnoreCase);

			Register(Project.PicklistRegular, new RegularPicklistProvider(prj));
			Register(Project.PicklistSymbol, new SymbolPicklistProvider(prj));
		}

	} // PnPPicklistProvidersManager



	//
	// PnPPicklistItem
	//
    public class PnPPicklistItem
	{
		protected string m_strValue;
		protected string m_strDesc;
		protected PnPPicklist m_owner;
		/// <summary>
		/// -1 means the item has no backing row yet; UpdateStorage refuses to write while it has
		/// that value.
		/// </summary>
		protected int  m_nRowId;

		protected internal PnPPicklistItem()
		{
			m_strValue = string.Empty;
			m_strDesc = string.Empty;
			m_owner = null;
			m_nRowId = -1;
		}
		protected internal PnPPicklistItem(string strValue, string strDesc)
		{
			m_strValue = strValue;
			m_strDesc = strDesc;
			m_owner = null;
			m_nRowId = -1;
		}
		/// <summary>
		/// Setting the current string again does nothing. A different value that the owning
		/// picklist already contains is rejected with an exception, which keeps values unique
		/// within a picklist. Owner must be set before such a change, since the duplicate check
		/// goes through it.
		/// </summary>
		public virtual string Value 
		{
			get
			{
				return m_strValue;
			}
			set
			{
				if(string.Compare(m_strValue, value) == 0)
					return;

				if(m_owner.Contains(value))
					throw new Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);

				m_strValue = value;

			}
		}
		public virtual string Description
		{
			get
			{
				return m_strDesc;
			}
			set
			{
				if(string.Compare(m_strDesc, value) == 0)
					return;

				m_strDesc = value;

			}
		}

		#region Internal_Methods

		/// <summary>
		/// Changes the description in memory only. It bypasses the overridden setter and so never
		/// touches storage.
		/// </summary>
		internal void SetDescriptionLocal(string value)
		{
			if(string.Compare(m_strDesc, value) == 0)
				return;

			m_strDesc = value;
		}
		#endregion

		public PnPPicklist Owner
		{
			get
			{
				return m_owner;
			}
			internal set
			{
				m_owner = value;
			}
		}

        protected internal int RowId
        {
            get
			{
				return m_nRowId;
			}
			set
			{
				m_nRowId = value;
			}
        }

		/// <summary>
		/// Walks from the item to its picklist and then to that picklist's owner. Returns null
		/// unless the picklist is set and its owner is a PnPPicklistCollection.
		/// </summary>
		protected Project Project
		{
			get
			{
					PnPPicklistCollection coll = null;
                if(m_owner != null)
                        coll = m_owner.Owner as PnPPicklistCollection;


				if(coll == null) return null;
				return coll.Owner;
			}
		}

	} // PnPPicklistItem end

    public class PnPRegularPicklistItem : PnPPicklistItem
    {
        public PnPRegularPicklistItem() {}
        public PnPRegularPicklistItem(string strValue, string strDesc) : base(strValue, strDesc) {}

        /// <summary>
        /// Checks uniqueness, applies the change, then persists it. If the write fails, the old
        /// value is restored before the exception is thrown, so the in-memory value and the table
        /// stay in step.
        /// </summary>
        public override string Value 
        {
			get
			{
				return m_strValue;
			}
			set
			{
				if(string.Compare(m_strValue, value) == 0)
					return;

				if(m_owner.Contains(value))
					throw new Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);

				string strOldValue = m_strValue;

				base.Value = value;

				if(!UpdateStorage())
				{
					base.Value = strOldValue;
					throw new Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
				}
			}
		}
		public override string Description
		{
			get
			{
				return m_strDesc;
			}
			set
			{
				if(string.Compare(m_strDesc, value) == 0)
					return;

				string strOldValue = m_strDesc;

				base.Description = value;

				if(!UpdateStorage())
				{
					base.Description = strOldValue;
					throw new Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
				}
			}
		}

        /// <summary>
        /// Returns false without writing when the item has no project or no row. Otherwise it looks
        /// the row up by its key in the picklist values table and copies the value and description
        /// into it. A row that is not found still counts as success; only an exception makes the
        /// result false.
        /// </summary>
        protected virtual bool UpdateStorage()
        {
            bool bRet = false;
            if(this.Project == null || m_nRowId == -1)
                return bRet;

            try
            {
                PnPRow picklistRow = (PnPRow)this.Project.DataLinksManager.GetPnPDatabase().Tables[Project.PICKLISTVALUESTABLE].Rows.Find(m_nRowId);
                if(picklistRow != null)
                {
                    picklistRow[Project.PICKLISTVALUECOLUMN] = m_strValue;
                    picklistRow[Project.PICKLISTVALUEDESCRIPTIONCOLUMN] = m_strDesc;
                }
                bRet = true;
            }
            catch
            {
            }

            return bRet;
        }
    } // PnPRegularPicklistItem end

    public class PnPSymbolPicklistItem : PnPRegularPicklistItem
    {
        protected string m_strSymbolName;

        internal PnPSymbolPicklistItem()
        {
            m_strSymbolName = string.Empty;
        }
        internal PnPSymbolPicklistItem(string strValue, string strSymbolName ) : 
            base(strValue, string.Empty)
        {
            m_strSymbolName = strSymbolName;
        }
        /// <summary>
        /// Unlike Value, this setter always writes, even when the name is unchanged, and it
        /// restores the old name if storage fails.
        /// </summary>
        public string SymbolName 
        {
            get
		    {
			    return m_strSymbolName;
		    }
		    set
		    {
			    string strOldValue = m_strSymbolName;

			    m_strSymbolName = value;

			    if(!UpdateStorage())
			    {
				    m_strSymbolName = strOldValue;
				    throw new Exception(LocalResources.IDS_ERR_PROPERTY_EDIT);
			    }
		    }
        }

        /// <summary>
        /// Runs the table write first and touches the rule only if that write succeeded. When a
        /// rule named after the owning picklist exists, the case matching this value gets a new
        /// action that assigns the symbol name to the graphical style property. Rule errors are
        /// swallowed, so the result reflects only the table write.
        /// </summary>
        protected override bool UpdateStorage()
        {
            bool bRet = base.UpdateStorage();

            if(bRet)
            {
                try
                {
                        if(this.Project.Rules.Contains(m_owner.Name) == true)
                        {
                            PnPCase pCase = ((PnPSwitch)((PnPClassRule)this.Project.Rules[m_owner.Name]).Operator).FindCase(m_strValue);
                            if(pCase != null)
                            {
                                pCase.Action = new PnPAssignment(
                                                (PnPVariable) new PnPObjectProperty(PnPObjectProperty.Styles, PnPObjectProperty.GraphicalStyle),
                                                (PnPOperator)new PnPLiteral(m_strSymbolName));
                            }
                        }
                }
                catch
                {
                }
            }

            return bRet;
        }
    
    } // PnPSymbolPicklistItem end
	#endregion Classes

}
