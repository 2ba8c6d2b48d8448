using System.Collections.Generic;

/// <summary>
/// A clash filter that is asked again only when Refresh says its result changed.
/// </summary>
public interface ICustomClashFilterRequest
{
        public bool IsActive { get; }
        
        
        /// <returns>true if the result of the filter changed, meaning you have to request the list of Ids again.</returns>
        public bool Refresh(HashSet<ClashPair> refreshClashIds);
}
