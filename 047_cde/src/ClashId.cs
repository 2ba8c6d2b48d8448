/*
 * ClashId5 names one side of one clash in a Marker, and ClashPair bundles the two sides with the
 * clash index. The constructor sets isEvvirelClash from whether marker.rclash is set. That flag
 * then picks the key used by Equals and GetHashCode: the rclash item GUID plus the side, or the
 * side's authoring tool id from the clash list.
 */
using System;
using UnityEngine;
using amazon.lib;
using aux;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using Debug = UnityEngine.Debug;
using vim;

[Serializable]
public struct ClashId5 : IEquatable<ClashId5>
{
	public readonly bool isEvvirelClash;
	public readonly Marker marker;
	public readonly int index;
	public readonly bool first;//there are two "parts" of each clash, this is first part or the second one

	public ClashId5(Marker marker, int index, bool first)
	{
		isEvvirelClash = marker.rclash is not null;//default is false
		this.marker = marker;
		this.index = index;
		this.first = first;
	}

	public override bool Equals(object obj)
	{
		if (obj is ClashId5 clashId)
			return Equals(clashId);

		return false;
	}

	public bool Equals(ClashId5 other)
	{
		// Ids of different kinds never match. An rclash id also needs the same side, while a clash
		// id compares only the side-specific id string that first selects.
		if (this.isEvvirelClash == other.isEvvirelClash)
		{
			if (this.isEvvirelClash)
				return other.first == first && this.GetGUID() == other.GetGUID();
			else
				return this.GetAuthoringToolId() == other.GetAuthoringToolId();

		}
		return false;
	}

	public override int GetHashCode()
	{
		if (this.isEvvirelClash)
			return this.GetGUID().GetHashCode() + this.first.GetHashCode();
		else
			return this.GetAuthoringToolId().GetHashCode();
	}

	public static bool operator ==(ClashId5 id1, ClashId5 id2)
	{
		return id1.Equals(id2);
	}

	public static bool operator !=(ClashId5 id1, ClashId5 id2)
	{
		return !(id1 == id2);
	}

	public Guid GetGUID()
	{
		if (marker.rclash is not null)
		{
			var item = marker.rclash.Items[index];
			return item.GUID;
		}
		return Guid.Empty;
	}

	public string GetAuthoringToolId()
	{
		if (marker.clash is not null)
		{
			Marker.ClashItem item = marker.clash.Items[index];
			var str = first ? item.AuthoringToolId0 : item.AuthoringToolId1;
			// A null id is logged and turned into an empty string, so comparing and hashing never
			// meet null.
			if (str == null)
			{
				Debug.LogError("Exception: clash AuthoringToolId is null");
				str = string.Empty;
			}
			return str;
		}
		return string.Empty;
	}
}

public struct ClashPair
{
	public readonly bool isEvvirelClash;
	public readonly int index;
	public readonly ClashId5 id1;
	public readonly ClashId5 id2;

	public ClashPair(int index, ClashId5 id1, ClashId5 id2)
	{
		isEvvirelClash = id1.isEvvirelClash;
		this.index = index;
		this.id1 = id1;
		this.id2 = id2;
	}

	public bool Equals(ClashPair other)
	{
		// Pairs must also share id1's marker GUID and index, so pairs from different markers stay
		// distinct.
		return id1.marker.GUID == other.id1.marker.GUID
		       && index == other.index
		       && id1 == other.id1 && id2 == other.id2;
	}
}
