/*
 * Shared base for property-grid providers. Subclasses fill a common list through guarded add
 * helpers that skip empty keys or values, and then sort it by order number. Providers are compared
 * by a source object ID fixed at construction.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

namespace paramData
{
    public abstract class PropertyGridDataProviderBase : IPropertyGridDataProvider
    {
        public abstract bool RequiresExtraDownload { get; }
        
        public abstract event Action<IPropertyGridDataProvider>? OnDownloadFinished;
        
        public abstract void DownloadExtraParamDatas();

        public abstract List<IParamData> GetInstantParamDatas();

        /// <summary>
        /// Shared and mutable; subclasses return this same instance from GetInstantParamDatas.
        /// </summary>
        protected List<IParamData> paramDatas = new List<IParamData>();
        
        /// <summary>
        /// Compared by SourceObjectEquals.
        /// </summary>
        protected readonly string? sourceObjectId;

        protected PropertyGridDataProviderBase(string? sourceObjectId)
        {
            this.sourceObjectId = sourceObjectId;
        }

        /// <summary>
        /// List.Sort is not stable, so rows with equal order numbers may change their relative
        /// order.
        /// </summary>
        protected void SortParamDatas()
        {
            if (paramDatas.Any())
            {
                paramDatas.Sort((a, b) => a.OrderNumber.CompareTo(b.OrderNumber));
            }
        }
        
        /// <summary>
        /// A null date or an empty key adds nothing.
        /// </summary>
        protected void TryAddDataField(string key, DateTime? date, int order)
        {
            if (!String.IsNullOrEmpty(key) && date != null)
            {
                paramDatas.Add(new ParamDataDateTime(key, (DateTime)date, order));
            }
        }

        /// <summary>
        /// An empty value is skipped unless forseCreateWithNullOrEmptyValue is true, which keeps
        /// the row with a null or empty value.
        /// </summary>
        protected void TryAddStringField(string key, string? value, int order, bool forseCreateWithNullOrEmptyValue = false)
        {
            if (!String.IsNullOrEmpty(key) && (forseCreateWithNullOrEmptyValue || !String.IsNullOrEmpty(value)))
            {
                paramDatas.Add(new ParamDataString(key, value, order));
            }
        }

        /// <summary>
        /// Needs a non-empty key and name; the email may be null.
        /// </summary>
        protected void TryAddUserField(string key, string name, int order, string? email = null)
        {
            if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(name))
            {
                paramDatas.Add(new ParamDataUserName(key, name, order, email));
            }
        }

        /// <summary>
        /// A null or zero size adds no row.
        /// </summary>
        protected void TryAddSizeField(long? size)
        {
            if (size.HasValue && size != 0)
            {
                paramDatas.Add(new ParamDataSize((long)size));
            }
        }

        /// <summary>
        /// Plain string equality, so two providers whose IDs are both null count as equal; a Box
        /// file and a Box folder with ID 42 both give "box42" and also match.
        /// </summary>
        public bool SourceObjectEquals(PropertyGridDataProviderBase other)
        {
            if (other == null)
            {
                return false;
            }
            return sourceObjectId == other.sourceObjectId;
        }
    }
}
