/*
 * Tests two triangles for contact by clipping one against the three edge planes of the other, then
 * checking whether the clipped polygon crosses the clipping triangle's plane. If the first pass
 * finds no crossing, the roles are swapped and the test runs again. Refresh must run on both
 * triangles before testing, because it builds the m_plane each pass reads. The caller's
 * clipped_points buffer is reused by both passes.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
[ChildPatchIgnore]
public class cdPrimitiveTriangle
{
	public Vector3[] m_vertices = new Vector3[3];

	public float m_margin = 0.001f;

	private float SIMD_EPSILON = 0.001f;

	private Vector4 m_plane;

	public void Refresh(Vector3 v0, Vector3 v1, Vector3 v2)
	{
		m_vertices[0] = v0;
		m_vertices[1] = v1;
		m_vertices[2] = v2;
		buildTriPlane();
	}

	/// <summary>
	/// Takes the normal from the cross product of two edges, and the offset is the normal's dot
	/// product with v0. For example, (0,0,0), (1,0,0) and (0,1,0) give normal (0,0,1) and offset 0.
	/// </summary>
	public void buildTriPlane()
	{
		Vector3 vector = Vector3.Cross(m_vertices[1] - m_vertices[0], m_vertices[2] - m_vertices[0]);
		vector.Normalize();
		m_plane = new Vector4(vector[0], vector[1], vector[2], Vector3.Dot(m_vertices[0], vector));
	}

	/// <summary>
	/// The normal lies in the triangle's plane, perpendicular to the edge, and the plane passes
	/// through e2. For the counter-clockwise example above, edge 0 gets (0,-1,0), so inside points
	/// have negative distance and are kept.
	/// </summary>
	private void bt_edge_plane(Vector3 e1, Vector3 e2, Vector3 normal, out Vector4 plane)
	{
		Vector3 vector = Vector3.Cross(e2 - e1, normal);
		vector.Normalize();
		plane = new Vector4(vector[0], vector[1], vector[2], Vector3.Dot(e2, vector));
	}

	private void get_edge_plane(int edge_index, out Vector4 plane)
	{
		Vector3 vector = m_vertices[edge_index];
		Vector3 vector2 = m_vertices[(edge_index + 1) % 3];
		bt_edge_plane(vector, vector2, m_plane, out plane);
	}

	/// <summary>
	/// Returns false as soon as either clip leaves nothing. The second pass runs only when the
	/// first clip is non-empty but yields no crossing.
	/// </summary>
	public bool find_triangle_collision_clip_method(Vector3[] clipped_points, cdPrimitiveTriangle other, REV_GIM_TRIANGLE_CONTACT ret_contacts)
	{
		int num = clip_triangle(other, clipped_points);
		if (num == 0)
		{
			return false;
		}
		if (ret_contacts.merge_points(m_plane, clipped_points, num) > 0)
		{
			return true;
		}
		num = other.clip_triangle(this, clipped_points);
		if (num == 0)
		{
			return false;
		}
		if (ret_contacts.merge_points(other.m_plane, clipped_points, num) > 0)
		{
			return true;
		}
		return false;
	}

	private int clip_triangle(cdPrimitiveTriangle other, Vector3[] clipped_points)
	{
		// Each plane cut adds at most one vertex, taking 3 to 6 over the three cuts, so 9 slots
		// suffice. clipped_points must hold up to 6.
		Vector3[] array = new Vector3[9];
		get_edge_plane(0, out var plane);
		int num = bt_plane_clip_triangle(plane, other.m_vertices[0], other.m_vertices[1], other.m_vertices[2], array);
		if (num == 0)
		{
			return 0;
		}
		Vector3[] array2 = new Vector3[9];
		get_edge_plane(1, out plane);
		num = bt_plane_clip_polygon(plane, array, num, array2);
		if (num == 0)
		{
			return 0;
		}
		get_edge_plane(2, out plane);
		num = bt_plane_clip_polygon(plane, array2, num, clipped_points);
		return num;
	}

	private float bt_distance_point_plane(Vector4 plane, Vector3 point)
	{
		return Vector3.Dot(point, plane) - plane[3];
	}

	private void bt_vec_blend(ref Vector3 vr, Vector3 va, Vector3 vb, float blend_factor)
	{
		vr = (1f - blend_factor) * va + blend_factor * vb;
	}

	/// <summary>
	/// Adds the crossing when the endpoints fall on opposite sides of the SIMD_EPSILON threshold,
	/// using blend dist0/(dist0-dist1). For example, -1 and 3 give 0.25. point1 is then added if
	/// kept, except on the closing edge, where it is vertex 0 and was already added.
	/// </summary>
	private void bt_plane_clip_polygon_collect(Vector3 point0, Vector3 point1, float dist0, float dist1, Vector3[] clipped, ref int clipped_count, bool lastPoi = false)
	{
		bool flag = dist0 > SIMD_EPSILON;
		bool flag2 = dist1 > SIMD_EPSILON;
		if (flag2 != flag)
		{
			float num = dist1 - dist0;
			float num2 = 1f;
			if (num < 0f)
			{
				num2 = -1f;
				num *= -1f;
			}
			if (num < 0.001f)
			{
				num = 0.001f;
			}
			num *= num2;
			float blend_factor = (0f - dist0) / num;
			bt_vec_blend(ref clipped[clipped_count], point0, point1, blend_factor);
			clipped_count++;
		}
		if (!flag2 && !lastPoi)
		{
			clipped[clipped_count] = point1;
			clipped_count++;
		}
	}

	/// <summary>
	/// polygon_point_count must be at least 1. Vertex 0 is emitted first when kept, and the closing
	/// edge is handled last.
	/// </summary>
	private int bt_plane_clip_polygon(Vector4 plane, Vector3[] polygon_points, int polygon_point_count, Vector3[] clipped)
	{
		int clipped_count = 0;
		float num = bt_distance_point_plane(plane, polygon_points[0]);
		if (!(num > SIMD_EPSILON))
		{
			clipped[clipped_count] = polygon_points[0];
			clipped_count++;
		}
		float num2 = num;
		for (int i = 1; i < polygon_point_count; i++)
		{
			float num3 = bt_distance_point_plane(plane, polygon_points[i]);
			bt_plane_clip_polygon_collect(polygon_points[i - 1], polygon_points[i], num2, num3, clipped, ref clipped_count);
			num2 = num3;
		}
		bt_plane_clip_polygon_collect(polygon_points[polygon_point_count - 1], polygon_points[0], num2, num, clipped, ref clipped_count, lastPoi: true);
		return clipped_count;
	}

	private int bt_plane_clip_triangle(Vector4 plane, Vector3 point0, Vector3 point1, Vector3 point2, Vector3[] clipped)
	{
		int clipped_count = 0;
		float num = bt_distance_point_plane(plane, point0);
		if (!(num > SIMD_EPSILON))
		{
			clipped[clipped_count] = point0;
			clipped_count++;
		}
		float num2 = num;
		float num3 = bt_distance_point_plane(plane, point1);
		bt_plane_clip_polygon_collect(point0, point1, num2, num3, clipped, ref clipped_count);
		num2 = num3;
		num3 = bt_distance_point_plane(plane, point2);
		bt_plane_clip_polygon_collect(point1, point2, num2, num3, clipped, ref clipped_count);
		num2 = num3;
		bt_plane_clip_polygon_collect(point2, point0, num2, num, clipped, ref clipped_count, lastPoi: true);
		return clipped_count;
	}
}
