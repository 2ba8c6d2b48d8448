/*
 * Finds where the edges of a closed polygon cross a plane and stores those crossing points, with
 * their count, in a reusable 64-slot buffer. cdPrimitiveTriangle passes in a clipped polygon and a
 * triangle plane, and a nonzero result counts as contact.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
[ChildPatchIgnore]
public class REV_GIM_TRIANGLE_CONTACT
{
	[ChildPatchIgnore]
	public Vector3[] m_points = new Vector3[64];

	public int m_point_count;

	public int merge_points(Vector4 plane, Vector3[] points, int point_count)
	{
		m_point_count = 0;
		for (int i = 0; i < point_count; i++)
		{
			// Edges with squared length under 0.0001 are skipped. The last edge wraps from the
			// final point back to point 0.
			if (!((points[i] - points[(i + 1) % point_count]).sqrMagnitude < 0.0001f))
			{
				float num = (0f - bt_distance_point_plane(plane, points[i])) * 1f;
				float num2 = (0f - bt_distance_point_plane(plane, points[(i + 1) % point_count])) * 1f;
				// Both values are negated distances. A point lying exactly on the plane gives a
				// product of 0 and adds nothing.
				if (num * num2 < 0f)
				{
					float num3 = num2 - num;
					float num4 = 1f;
					if (num3 < 0f)
					{
						num4 = -1f;
						num3 *= -1f;
					}
					// The denominator keeps its sign but its size is raised to at least 0.001, so
					// near-equal distances cannot divide by almost zero.
					if (num3 < 0.001f)
					{
						num3 = 0.001f;
					}
					num3 *= num4;
					// This equals d0/(d0-d1) for the signed distances d0 and d1. For example, 2
					// and -2 give 0.5, the edge midpoint.
					float blend_factor = (0f - num) / num3;
					cd_vec_blend(out m_points[m_point_count], points[i], points[(i + 1) % point_count], blend_factor);
					m_point_count++;
				}
			}
		}
		return m_point_count;
	}

	public void Clear()
	{
		m_point_count = 0;
	}

	private float bt_distance_point_plane(Vector4 plane, Vector3 point)
	{
		return Vector3.Dot(point, plane) - plane.w;
	}

	private void cd_vec_blend(out Vector3 vr, Vector3 va, Vector3 vb, float blend_factor)
	{
		vr = (1f - blend_factor) * va + blend_factor * vb;
	}
}
