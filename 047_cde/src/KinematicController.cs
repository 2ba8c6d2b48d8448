/*
 * Moves the transform by a motion vector, resolving capsule collisions against scene triangles
 * gathered by SceneBuilder. With collisions disabled the motion is applied directly. Otherwise
 * Move gathers triangles once around the whole movement and splits the motion into substeps no
 * longer than radius plus skinWidth. It runs moveStep on each substep and stops early when a
 * substep barely moves, and it always ends the collection. moveStep refines each substep's end
 * point: it snaps to ground unless in fly mode, classifies the nearest contact as above, below or
 * side, halves the motion, steps up onto ledges or pushes out of penetration. Any contact is
 * reported to CharacterMotorAdvanced as a ColliderHit.
 */
using System;
using UnityEngine;

[RequireComponent(
	typeof(CharacterMotorAdvanced)
)]
public class KinematicController:MonoBehaviour
{
	/// <summary>
	/// Contact report: controller, normalized direction and length of the net move, contact normal
	/// and point.
	/// </summary>
	public class ColliderHit
	{
		public KinematicController controller
		{
			get;
			set;
		}

		public Vector3 moveDirection
		{
			get;
			set;
		}

		public float moveLength
		{
			get;
			set;
		}

		public Vector3 normal
		{
			get;
			set;
		}

		public Vector3 point
		{
			get;
			set;
		}
	}

	public float slopeLimit;

	public float stepOffset;

	public float skinWidth;

	public Vector3 center;

	public float radius;

	public float height;
	
	CharacterMotorAdvanced characterMotorAdvanced;

	public void Awake()
	{
		// Cached once; the hit is delivered only when this is non-null.
		characterMotorAdvanced = GetComponent<CharacterMotorAdvanced>();
	}
	
	public CollisionFlags Move(Vector3 motion)
	{
		if (!RuntimePropertiesShared.Instance.flyAndCollisions.CollisionsExistAndEnabled)
		{
			transform.position += motion;
			return CollisionFlags.None;
		}
		
		bool flyMode = RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode;
		
		// Without a SceneBuilder the position is left unchanged.
		if (SceneBuilder.Instance == null)
		{
			return CollisionFlags.None;
		}

		float motionMag = motion.magnitude;
		if (motionMag <= Mathf.Epsilon)
		{
			return CollisionFlags.None;
		}

		CollisionFlags res = CollisionFlags.None;
		var collideNormal = new Vector3();
		var collidePoint = new Vector3();

		// Substep count. Example: motion length 1, radius 0.3, skinWidth 0.05 gives 1 / 0.35 =
		// 2.86, truncated to 2, plus 1, so 3 substeps of about 0.333.
		int N = (int)(motionMag / (radius + skinWidth)) + 1;
		Vector3 startPos = transform.position;
		// The whole sweep works on the capsule centre; center is added here and subtracted back
		// after the loop.
		Vector3 pos = startPos + center;
		// Height is raised to at least the capsule diameter.
		float h = height;
		if (h < 2f * radius)
		{
			h = 2f * radius;
		}

		// The same layer mask is used for collection and for the ground raycast in moveStep.
		const int shellsMask = 268435199;

		// Collection capsule radius is 1.5 × radius + skinWidth, and its axis spans the body plus
		// stepOffset. Example: h 2, radius 0.5, skinWidth 0.1, stepOffset 0.3 gives cr 0.85 and
		// collectDist 1 + 0.3 − 0.85 = 0.45.
		float cr = radius + radius * 0.5f + skinWidth;
		float collectDist = h * 0.5f + stepOffset - cr;
		if (collectDist < 0f)
		{
			collectDist = 0f;
		}
		
		Vector3 p1 = pos;
		Vector3 p2 = pos;
		p1.y += collectDist;
		p2.y -= collectDist;

		// If no triangles can be gathered, the character does not move at all.
		if (!SceneBuilder.Instance.beginCollectTriangles(p1, p2, cr, motion, shellsMask))
		{
			return CollisionFlags.None;
		}
		try
		{
			int iteration = 0;
			Vector3 motionStep = motion / N;
			// One eighth of the squared step length: a substep that moves less than about 35% of
			// its length ends the loop.
			float sqrMovementThreshold = motionStep.sqrMagnitude * 0.125f;
			for (int attempt = 0; attempt < N; attempt++)
			{
				Vector3 posOld = pos;
				moveStep(flyMode, ref pos, h, motionStep, ref iteration, ref res, ref collideNormal, ref collidePoint);
				if ((pos - posOld).sqrMagnitude < sqrMovementThreshold)
				{
					break;
				}
			}
		}
		finally
		{
			// In finally so the collection is closed even if a step throws.
			SceneBuilder.Instance.endCollectTriangles();
		}

		pos -= center;

		transform.position = pos;

		if (res != CollisionFlags.None)
		{
			collideNormal.Normalize();
			var hit = new ColliderHit
			{
				normal = collideNormal,
				point = collidePoint,
				controller = this,
				moveDirection = pos - startPos
			};
			hit.moveLength = hit.moveDirection.magnitude;
			// With no net movement the direction falls back to the requested motion.
			if (hit.moveLength <= Mathf.Epsilon)
			{
				hit.moveDirection = motion;
			}
			hit.moveDirection = hit.moveDirection.normalized;
			if (characterMotorAdvanced != null)
			{
				characterMotorAdvanced.OnKinematicColliderHit(hit);
			}
		}

		return res;
	}

	/// <summary>
	/// p1 stays at the substep start and p2 is the candidate end, with motion kept equal to p2 −
	/// p1. The first flag set in res wins; later passes mostly only adjust the normal.
	/// </summary>
	void moveStep(bool flyMode, ref Vector3 pos, float h, Vector3 motion, ref int iteration, ref CollisionFlags res,
		ref Vector3 collideNormal, ref Vector3 collidePoint)
	{
		Vector3 p1 = pos;
		Vector3 p2 = pos + motion;

		float halfH = h * 0.5f;
		// Vertical distance from the capsule centre to the centres of its end hemispheres.
		float testOffset = halfH - radius;

		var candPoint = new Vector3();
		const int iterationCount = 10;
		// At most 10 refinements; the loop ends early when no triangle is near or the remaining
		// penetration is within skinWidth.
		for (int iter = 0; iter < iterationCount; iter++)
		{
			iteration++;
			float ground = -1;
			if (!flyMode)
			{
				// перекрыть землю
				var ray = new Ray(p2, new Vector3(0, -1, 0));
				if (SceneBuilder.Instance.Raycast(ray, out var hit, 1e6f, 268435199, false, true))
				{
					// ground is the gap between the capsule bottom and the surface below; it stays
					// −1 (airborne) when the surface is farther than stepOffset below the bottom.
					// Example: halfH 1, hit distance 0.8 gives ground −0.2, so p2 rises by 0.2.
					if (hit.distance <= halfH + stepOffset)
					{
						ground = hit.distance - halfH;
						if (ground <= 0)
						{
							p2.y -= ground;
							motion = p2 - p1;
							res = CollisionFlags.Below;
							collidePoint = hit.point;
							collideNormal = Vector3.up;
							ground = 0;
						}
					}
				}
				else
				{
					// мимо коллайдеров вниз двигаться не дам -
					// могут спросить возможность поставить объект в мир
					// и будет произведена проверка.
					if (motion.y < 0)
					{
						// With nothing below, downward motion is cancelled and reported as a Below
						// contact at the capsule bottom.
						motion.y = 0;
						p2 = pos + motion;
						res = CollisionFlags.Below;
						collidePoint = p2;
						collidePoint.y -= halfH;
						collideNormal = Vector3.up;
					}
				}
			}
			
			// No triangle within the capsule-plus-skin volume means p2 is accepted.
			if (!SceneBuilder.Instance.NearestPointInTrianglesCollected(p2, radius + skinWidth, h + 2f * skinWidth, out candPoint))
			{
				break;
			}

			collidePoint = candPoint;

			// переместить колизию коллайдера:
			//  - не дать уменьшить позицию p2.y - заблокировать коллизии сверху и перемещать поиск коллизии вниз на testOffset
			//  - не дать увеличить p2.y - заблокировать коллизии снизу и перемещать поиск коллизии вверх на testOffset
			Vector3 testP1 = p1;
			Vector3 testP2 = p2;
			// A contact above the upper hemisphere centre or below the lower one is measured from
			// that hemisphere's centre; otherwise it is a side contact.
			if (candPoint.y > p2.y + testOffset)
			{
				testP1.y += testOffset;
				testP2.y += testOffset;
				if (res == CollisionFlags.None)
				{
					res = CollisionFlags.Above;
					collideNormal = testP2 - candPoint;
				}
			}
			else if (candPoint.y < p2.y - testOffset)
			{
				testP1.y -= testOffset;
				testP2.y -= testOffset;
				if (res == CollisionFlags.None)
				{
					res = CollisionFlags.Below;
					collideNormal = testP2 - candPoint;
				}
				else if (res == CollisionFlags.Below && candPoint.y < testP2.y - skinWidth)
				{
					collideNormal = testP2 - candPoint;
				}
			}
			else
			{
				// при перемещении в горизонтальной плоскости: найти корректную высоту, чтобы не пережимать объекты
				var d = candPoint - p2;
				d.y = 0;
				// A side contact almost on the capsule axis gives no usable push direction, so the
				// move is halved and retried.
				if (d.sqrMagnitude < skinWidth * skinWidth)
				{
					motion *= 0.5f;
					p2 = p1 + motion;
					continue;
				}
				else
				{
					// Test points are moved to the contact height so the side push is horizontal.
					testP1.y += candPoint.y - p2.y;
					testP2.y += candPoint.y - p2.y;
					if (res == CollisionFlags.None)
					{
						res = CollisionFlags.Sides;
						collideNormal = testP2 - candPoint;
						collideNormal.y = 0;
					}
				}
			}
			
			// при движении не назад - не дать объекту двигающемуся в пространстве, чтобы проходить сквозь объекты
			// если не возможно ставить объект на символы - то возможно не будет таких проблем
			// (но без такого движения тяжело узнать нужно ли возможность ставки учитывать)
			if ((candPoint - testP1).sqrMagnitude <= (p2 - p1).sqrMagnitude)
			{
				motion *= 0.5f;
				p2 = p1 + motion;
				continue;
			}
			
			// контроллер двигается в обратную сторону от коллайдера
			Vector3 d2 = testP2 - candPoint;
			float d2Mag = d2.magnitude;
			// Push-out depth: radius minus the distance to the contact, never negative.
			float diff = Mathf.Max(0, radius - d2Mag);

			if (diff <= skinWidth + Mathf.Epsilon)
			{
				break;
			}

			d2.Normalize();
			// Step-up is tried only for contacts that are not above the capsule.
			if (res != CollisionFlags.Above)
			{
				if (flyMode)
				{
					// Если мы наткнулись на папасть и расстояние до верхней части меньше stepOffset, то 
					// ищем проход укатывая модель в horisontalPushDirection
					float collHeight = candPoint.y - (p2.y - halfH);
					if (collHeight <= stepOffset && collHeight > (radius * 0.5f))
					{
						if (Vector3.Angle(motion, candPoint - p2) < 90f)
						{
							Vector3 rayPos = p1;
							rayPos.y -= halfH - stepOffset;

							Vector3 horisontalPushDirection = candPoint - p2;
							horisontalPushDirection.y = 0;

							horisontalPushDirection.Normalize();
							if (horisontalPushDirection.sqrMagnitude > 0.2f)
							{
								var ray = new Ray(rayPos, horisontalPushDirection);
								if (!SceneBuilder.Instance.RaycastCollected(ray, out var raycastHit, radius + radius * 0.5f + skinWidth))
								{
									// free path
									// попробовать поставить объект на выступ
									p2 += new Vector3(0, collHeight, 0);
									motion = p2 - p1;

									continue;
								}
							}
						}
					}
				}
				else
				{
					// Walking step-up needs ground contact (ground ≥ 0). The probe ray starts
					// stepOffset above the ground surface, and the ledge may be at most stepOffset
					// above that surface.
					if (ground >= 0)
					{
						if (Vector3.Angle(motion, candPoint - p2) < 90f)
						{
							Vector3 horisontalPushDirection = candPoint - p2;
							horisontalPushDirection.y = 0;

							horisontalPushDirection.Normalize();
							if (horisontalPushDirection.sqrMagnitude > 0.2f)
							{
								Vector3 rayPos = p2;
								rayPos.y -= halfH + ground - stepOffset;

								var ray = new Ray(rayPos, horisontalPushDirection);
								if (!SceneBuilder.Instance.RaycastCollected(ray, out var raycastHit, radius + radius * 0.5f + skinWidth))
								{
									float down = p2.y - halfH;
									float collHeight = candPoint.y - down;
									if (collHeight + ground <= stepOffset)
									{
										if (ground > 0)
										{
											collideNormal.Set(0, 1, 0);
										}

										Vector3 horisontalDirection = candPoint - p2;
										horisontalDirection.y = 0;
										// Lift at which the lower hemisphere rests on the edge.
										// Example: radius 0.5, horizontal distance 0.3 gives
										// sqrt(0.25 − 0.09) = 0.4, so up = 0.1.
										float up = radius -
																Mathf.Sqrt(radius * radius - horisontalDirection.sqrMagnitude);
										p2.y += candPoint.y - down - up;
										motion = p2 - p1;

										continue;
									}
								}
							}
						}
					}
				}
			}

			// Otherwise the end point is pushed straight away from the contact by the penetration
			// depth.
			p2 += d2 * diff;
			motion = p2 - p1;
		}

		pos = p2;
	}
}
