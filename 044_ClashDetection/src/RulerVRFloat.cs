/*
 * Keeps an object floating near a reference transform. If the reference turns away past the angle
 * limit, or its distance drifts from the starting offset past the threshold, for longer than the
 * wait time, a coroutine eases the object back to the offset position with a level facing.
 */
using System;
using System.Collections;
using UnityEngine;


public sealed class RulerVRFloat : MonoBehaviour
{
    private const float MinFloatTime = 0.1f;
    private const float DefualtFloatTime = 1f;
    private const float MaxFloatTime = 5f;
    private const float DefaultDeltaAngle = 60f;
    private const float MaxDeltaAngle = 180f;

    [SerializeField] private Transform _refTransform;
    [SerializeField] private AnimationCurve _floatCurve;

    [SerializeField, Range(0, MaxFloatTime)] private float _waitTime = DefualtFloatTime;
    [SerializeField, Range(MinFloatTime, MaxFloatTime)] private float _floatTime = DefualtFloatTime;
    [SerializeField, Range(0, MaxDeltaAngle)] private float _angleDelta = DefaultDeltaAngle;
    [SerializeField] private Vector3 targetOffset = Vector3.zero;
    [SerializeField] private float thresholdDistanceOffsetFeets = 2f;
    private float defaultOffset;

    private Coroutine _coroutine;
    private float _holdTime;

    private void Awake()
    {
        // Starts at the offset and records its length as the resting distance that Update measures
        // against.
        transform.position = _refTransform.position + targetOffset;
        defaultOffset = targetOffset.magnitude;
    }

    private void Update()
    {
        var flag = false;

        var direction = GetDirection();

        // The angle is taken against the reference's flattened forward, so tilting the reference
        // up or down never counts.
        flag |= GetAngle(direction) > _angleDelta;

        if (!flag)
        {
            var distance = (_refTransform.position - transform.position).magnitude;
            // Only drift from the start distance counts, in either direction; with an offset
            // length of 1 and a threshold of 2, distances from 0 to 3 pass.
            distance -= defaultOffset;
            distance = Mathf.Abs(distance);
            flag |= distance > thresholdDistanceOffsetFeets;
        }

        // Hold time grows only while the condition holds on consecutive frames and no float is
        // running; any calm frame, or a running float, resets it.
        if (flag && _coroutine == null)
        {
            _holdTime += Time.deltaTime;
            if (_holdTime > _waitTime)
            {
                _holdTime = 0;
                _coroutine = StartCoroutine(FloatCorutine());
            }
        }
        else
        {
            _holdTime = 0;
        }
    }

    private float GetAngle(Vector3 direction)
        => Mathf.Abs(Vector3.Angle(transform.forward, direction));

    private IEnumerator FloatCorutine()
    {
        var time = 0f;
        // The target is captured once, so the float does not follow the reference if it moves
        // meanwhile.
        var targetDirection = GetDirection();
        var targetPos = _refTransform.position + targetOffset;

        while (time < _floatTime)
        {
            yield return null;
            time += Time.deltaTime;
            // The curve value is used as the lerp factor from the current pose each frame, so
            // progress compounds; the target is reached exactly only where the curve gives 1.
            var value = _floatCurve.Evaluate(time / _floatTime);
            transform.forward = Vector3.Lerp(transform.forward, targetDirection, value);
            transform.position = Vector3.Lerp(transform.position, targetPos, value);
        }

        _coroutine = null;
    }

    private Vector3 GetDirection()
    {
        var direction = _refTransform.forward;
        // Zeroing y keeps both the comparison and the final facing in the horizontal plane.
        direction.y = 0;
        return direction;
    }
}
