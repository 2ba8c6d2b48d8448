/*
 * Changes matches a deleted string list against an inserted one and splits them into changed,
 * deleted and inserted results, while Utils compares two memory streams byte by byte.
 */
using System.Collections.Generic;
using System.IO;

namespace ralveto.difference
{

	public class Changes
	{
		public List< string> inserted;
		public List< string> deleted;
		/// <summary>
		/// Returns false with every output null when both lists are null. Each deleted item is
		/// paired with the first inserted item that compares equal under comparer. A pair counts as
		/// changed unless eqComparer exists and calls the two equal, and an unpaired deleted item
		/// counts as deleted. Inserted items that no deleted item claimed count as inserted. For
		/// example, deleted {"a"} and inserted {"A","b"}, with a case-insensitive comparer and no
		/// eqComparer, give "a" changed to "A" and "b" inserted.
		/// </summary>
		public bool GetLists
			( out List< string> resChangedOld
			, out List< string> resChangedNew
			, out List< string> resDeleted
			, out List< string> resInserted
			, IComparer< string> comparer = null
			, EqualityComparer< string> eqComparer = null
			)
		{
			resChangedOld = null;
			resChangedNew = null;
			resDeleted = null;
			resInserted = null;
			if( inserted == null && deleted == null ) return false;
			if( comparer == null ) comparer = Comparer< string>.Default;
			resChangedOld = new(); resChangedNew = new();
			resDeleted = new();
			resInserted = new();
			var foundInserted = new List< string>();
			if( deleted != null )
			{
				foreach( var itemd in deleted )
				{
					string itemi;
					if(	inserted != null
						&& null != ( itemi= inserted.Find((itemi)=> comparer.Compare( itemi, itemd) == 0 ))
					){
						foundInserted.Add( itemi);
						if( eqComparer == null || ! eqComparer.Equals( itemi, itemd) )
						{
							resChangedNew.Add( itemi);
							resChangedOld.Add( itemd);
						}
					}else{
						resDeleted.Add( itemd);
					}
				}
				if( inserted != null )
				{
					foreach( var itemi in inserted )
					{
						string itemc;
						if( null == (itemc= foundInserted.Find((itemc)=> comparer.Compare( itemi, itemc) == 0 )) )
						{
							resInserted.Add( itemi);
						}
					}
				}
			}else{
				if( inserted != null ) resInserted.AddRange( inserted);
			}
			return true;
		}

		public override string ToString()
			=> (deleted == null ? "" : ("del:" + deleted.Count))
				+ (inserted == null ? "" : (deleted == null ? "" : ", ") + ("ins:" +  inserted.Count))
				;
	} // class Changes

	public static class Utils
	{
		public static bool IsStreamsEqual
			( MemoryStream s1, MemoryStream s2)
		{
			if( s1 == null && s2 == null ) return true;
			if( s1 == null || s2 == null ) return false;
			if( s1.Length != s2.Length ) return false;
			var a1 = s1.ToArray();
			var a2 = s2.ToArray();
			for( int i= 0; i < s1.Length; ++ i) if( a1[i] != a2[i]) return false;
			return true;
		}
	}
} // namespace ralveto.difference
