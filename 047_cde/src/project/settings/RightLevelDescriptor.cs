/*
 * Wraps an access-role header record with an editable name, exposing the header's Id and Name. It
 * reports a change while the edited name differs from the header's name and raises OnWasChanged on
 * every edit or revert. ApplyChanges completes at once without writing anything back.
 */
using aux;
using amazon.lib;
using System;

namespace project.settings
{
    
    public class RightLevelDescriptor : IRightLevelDescriptor, IChangeable, IEquatable<IRightLevelDescriptor>
    {
        /// <summary>
        /// Edited name, seeded from the constructor argument or the header's Name; IsChanged
        /// compares it with the header.
        /// </summary>
        string _name;

        /// <summary>
        /// With no header (name-only constructor), Id reads 0, Name reads empty and IsAssignable
        /// reads false.
        /// </summary>
        public int Id => ed?.Id ?? 0;
        public string Name => ed?.Name ?? string.Empty;
        public bool IsAssignable => ed?.IsAssignable() ?? false;

        /// <summary>
        /// Every assignment raises OnWasChanged, even when the value is unchanged.
        /// </summary>
        public string ModifieredName { get => _name; set { _name = value; checkChanged(); } }
        
        #region Compare
        public bool Equals(IRightLevelDescriptor other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Null and other implementations of the interface never match; only this concrete
            // class can be equal.
            if (!(other is RightLevelDescriptor))
            {
                return false;
            }

            if (Id != other.Id)
            {
                return false;
            }

            if (Name != other.Name)
            {
                return false;
            }

            // Two descriptors over equal headers still differ if one holds an unapplied rename.
            if (ModifieredName != other.ModifieredName)
            {
                return false;
            }

            return true;
        }
        #endregion


        #region IChangeable
        
        amazon.lib.RevisionControl.EdAccessRoleHeader _ed;
        public amazon.lib.RevisionControl.EdAccessRoleHeader ed => _ed;
        /// <summary>
        /// E.g. header Name "Admin" with edited name "Admins" gives true; with no header it is
        /// always false.
        /// </summary>
        public bool IsChanged => ed == null ? false : string.Compare(_name, ed.Name) != 0;

        

        /// <summary>
        /// Swaps the header but keeps _name, so IsChanged then compares the kept name with the new
        /// header's Name.
        /// </summary>
        public void set(amazon.lib.RevisionControl.EdAccessRoleHeader ed)
        {
            _ed = ed;
        }

        #region OnWasChanged
        public event Action OnWasChanged;
        void onWasChanged()
        {
            if (OnWasChanged != null) OnWasChanged();
        }
        void checkChanged()
        {
            onWasChanged();
        }
        #endregion

        #endregion



        #region IMarshallControllable

        public @async.IAsyncProcess ApplyChanges()
        {
            // Returns an Ok result with a null payload and leaves _name and the header untouched,
            // so IsChanged does not change.
            return new AsyncProcessRight().setResult(ResultInfo.Ok, null);
        }

        public void Revert()
        {
            // With no header IsChanged is false, so a name-only descriptor is left as it is.
            if (!IsChanged)
            {
                return;
            }
            _name = this.ed.Name;
            onWasChanged();
        }

        #endregion


        public RightLevelDescriptor(string Name) {
            this._name = Name;
        }


        /// <summary>
        /// The header is read at once, so it must not be null.
        /// </summary>
        public RightLevelDescriptor(amazon.lib.RevisionControl.EdAccessRoleHeader ed)
        {
            this._ed = ed;
            this._name = ed.Name;
        }


    }
}
