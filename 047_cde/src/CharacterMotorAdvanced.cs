// Written from its callers (AdvancedCamera, AdvancedCameraShared, KinematicController): the walking
// motor of the 3D camera. Each frame it turns the requested move direction (and jump) into a
// velocity, adds gravity and moves through the KinematicController, which reports its collisions back.
using System;
using UnityEngine;

[RequireComponent(typeof(KinematicController))]
public class CharacterMotorAdvanced : MonoBehaviour
{
    /// <summary>
    /// Speeds of one movement preset and the live state of the motion; AdvancedCamera swaps presets
    /// and copies the live state across.
    /// </summary>
    [Serializable]
    public class CharacterMotorMovement
    {
        public float maxForwardSpeed = 3.0f;
        public float maxSidewaysSpeed = 3.0f;
        public float maxBackwardsSpeed = 3.0f;
        public float maxGroundAcceleration = 30.0f;
        public float maxAirAcceleration = 20.0f;
        public float gravity = 10.0f;
        public float maxFallSpeed = 20.0f;
        public float jumpSpeed = 4.0f;

        /// <summary>
        /// Scales the speeds above (the walk speed the camera allows near geometry); 1 when unset.
        /// </summary>
        public Func<float> WalkSpeedFactorGetter;

        [NonSerialized] public CollisionFlags collisionFlags;
        [NonSerialized] public Vector3 velocity;
        [NonSerialized] public Vector3 frameVelocity = Vector3.zero;
        [NonSerialized] public Vector3 hitPoint = Vector3.zero;
        [NonSerialized] public Vector3 lastHitPoint = new Vector3(float.PositiveInfinity, 0, 0);
    }

    /// <summary>
    /// World-space direction to move in, length up to 1.
    /// </summary>
    [NonSerialized] public Vector3 inputMoveDirection = Vector3.zero;

    /// <summary>
    /// Held while jumping; a jump starts only from the ground.
    /// </summary>
    [NonSerialized] public bool inputJump = false;

    public CharacterMotorMovement movement = new CharacterMotorMovement();

    private KinematicController controller;

    private bool IsGrounded => (movement.collisionFlags & CollisionFlags.Below) != 0;

    private void Awake()
    {
        controller = GetComponent<KinematicController>();
    }

    private void Update()
    {
        if (controller == null)
            return;

        var dt = Time.deltaTime;
        var velocity = movement.velocity;

        // Horizontal speed eases toward the desired speed by the acceleration allowed this frame.
        var desired = DesiredHorizontalVelocity();
        var horizontal = new Vector3(velocity.x, 0, velocity.z);
        var change = desired - horizontal;
        var maxChange = (IsGrounded ? movement.maxGroundAcceleration : movement.maxAirAcceleration) * dt;
        if (change.magnitude > maxChange)
            change = change.normalized * maxChange;
        velocity += change;

        if (IsGrounded && inputJump)
            velocity.y = movement.jumpSpeed;
        else if (IsGrounded)
            velocity.y = Mathf.Min(0, velocity.y);
        velocity.y = Mathf.Max(velocity.y - movement.gravity * dt, -movement.maxFallSpeed);

        movement.velocity = velocity;
        movement.lastHitPoint = movement.hitPoint;

        var before = transform.position;
        movement.collisionFlags = controller.Move(velocity * dt);
        if (dt > 0)
            movement.frameVelocity = (transform.position - before) / dt;
    }

    /// <summary>
    /// The controller hit something: the velocity into the surface is dropped, the rest goes on.
    /// </summary>
    public void OnKinematicColliderHit(KinematicController.ColliderHit hit)
    {
        movement.hitPoint = hit.point;
        var into = Vector3.Dot(movement.velocity, hit.normal);
        if (into < 0)
            movement.velocity -= hit.normal * into;
    }

    private Vector3 DesiredHorizontalVelocity()
    {
        var direction = new Vector3(inputMoveDirection.x, 0, inputMoveDirection.z);
        if (direction.sqrMagnitude < 1e-8f)
            return Vector3.zero;

        var local = transform.InverseTransformDirection(direction);
        var speed = local.z >= 0 ? movement.maxForwardSpeed : movement.maxBackwardsSpeed;
        if (Mathf.Abs(local.x) > Mathf.Abs(local.z))
            speed = movement.maxSidewaysSpeed;
        var factor = movement.WalkSpeedFactorGetter?.Invoke() ?? 1f;
        return Vector3.ClampMagnitude(direction, 1f) * speed * factor;
    }
}
