/*
 * Drives a third-person orbit camera around a target in LateUpdate. Right-mouse drag or a
 * right-half touch changes yaw and pitch, and move input turns the camera once manual look has
 * been idle. The pivot follows the target smoothly, and a sphere cast pulls the camera in front of
 * obstacles. A curved view mode saves the free angles and swaps in fixed angles and its own
 * distance; it publishes curvature values as global shader properties and widens the culling
 * matrix. Camera and audio listener run only while rendering is active and a target is set.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Camera))]
public sealed class CameraController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points here, so the most recently
    /// awakened controller wins.
    /// </summary>
    public static CameraController Instance;
    [Header("Third Person Camera")]
    [SerializeField, Min(1f)] private float distance = 7f;
    [SerializeField, Min(0f)] private float pivotHeight = 1f;
    [SerializeField] private float initialPitch = 28f;
    /// <summary>
    /// Order of x and y does not matter because ClampPitch sorts them, so (60, 10) behaves like
    /// (10, 60).
    /// </summary>
    [SerializeField] private Vector2 pitchRange = new Vector2(10f, 60f);
    /// <summary>
    /// Used as an exponential rate: each frame the pivot covers 1 - e^(-sharpness*dt) of the gap,
    /// so at 12 and dt 0.016 it covers about 17.5%.
    /// </summary>
    [SerializeField, Min(0f)] private float followSharpness = 12f;
    [SerializeField, Min(0f)] private float mouseLookSensitivity = 3f;
    [SerializeField, Min(0f)] private float touchLookSensitivity = 0.12f;
    [SerializeField, Min(0f)] private float lateralTurnSpeed = 18f;
    [SerializeField] private float initialYaw = 0f;
    /// <summary>
    /// Seconds after the last manual look input before horizontal move input starts turning the
    /// camera.
    /// </summary>
    [SerializeField, Min(0f)] private float manualLookAssistDelay = 0.35f;
    [Header("Camera Collision")]
    [SerializeField] private LayerMask collisionMask = ~0;
    [SerializeField, Min(0.01f)] private float collisionRadius = 0.3f;
    [SerializeField, Min(0f)] private float collisionPadding = 0.05f;
    [SerializeField, Min(0f)] private float collisionRecoverySharpness = 8f;
    [Header("Curved World View")]
    [SerializeField] private float curvedViewYaw = 0f;
    [SerializeField] private float curvedViewPitch = 25f;
    [SerializeField, Min(0f)] private float curvedViewPivotHeight = 0.75f;
    [SerializeField, Min(1f)] private float curvedViewDistance = 5f;
    /// <summary>
    /// These four curve values reach the shaders only while curved view is enabled; otherwise zero
    /// is written.
    /// </summary>
    [SerializeField, Min(0f)] private float curveForwardOffset = 8f;
    [SerializeField, Min(0f)] private float curveForwardPower = 18f;
    [SerializeField, Min(0f)] private float curveSideOffset = 0f;
    [SerializeField, Min(0f)] private float curveSidePower = 0f;
    /// <summary>
    /// Scales the vertical culling field of view in ApplyCurvatureState, which caps the result at
    /// 179 degrees.
    /// </summary>
    [SerializeField, Min(1f)] private float curveCullingFovMultiplier = 1.5f;
    [SerializeField, Min(1f)] private float curveCullingAspectMultiplier = 1.3f;
    public Camera controlledCamera;

    private AudioListener _audioListener;
    private Transform _target;
    private Vector2 _moveInput;
    private float _yaw;
    private float _pitch;
    private Vector3 _smoothedPivot;
    private bool _pivotInitialized;
    private float _currentDistance;
    /// <summary>
    /// Negative infinity makes the assist delay count as already elapsed on the first frame.
    /// </summary>
    private float _lastManualLookTime = float.NegativeInfinity;
    private bool _renderingActive = true;
    /// <summary>
    /// int.MinValue means no finger currently owns camera look.
    /// </summary>
    private int _cameraTouchId = int.MinValue;
    private Vector2 _previousTouchPosition;
    private bool _curvedViewActive;
    /// <summary>
    /// Free-look angles held while curved view overrides yaw and pitch, and restored when it turns
    /// off.
    /// </summary>
    private float _savedFreeYaw;
    private float _savedFreePitch;
    /// <summary>
    /// Reused buffer for sphere casts; hits beyond its 16 slots in one cast are not reported.
    /// </summary>
    private readonly RaycastHit[] _collisionHits = new RaycastHit[16];
    private static readonly int PlayerPositionId =
        Shader.PropertyToID("_PlayerPosition");
    private static readonly int CurveForwardOffsetId =
        Shader.PropertyToID("_CurveForwardOffset");
    private static readonly int CurveForwardPowerId =
        Shader.PropertyToID("_CurveForwardPower");
    private static readonly int CurveSideOffsetId =
        Shader.PropertyToID("_CurveSideOffset");
    private static readonly int CurveSidePowerId =
        Shader.PropertyToID("_CurveSidePower");

    public bool IsCurvedView => _curvedViewActive;
    /// <summary>
    /// Curved view swaps in its own distance and pivot height, so every distance and pivot
    /// computation follows the current mode.
    /// </summary>
    private float ActiveDistance => _curvedViewActive ? curvedViewDistance : distance;
    private float ActivePivotHeight =>
        _curvedViewActive ? curvedViewPivotHeight : pivotHeight;
    private void Awake()
    {
        Instance = this;
        controlledCamera = GetComponent<Camera>();
        _audioListener = GetComponent<AudioListener>();
        _yaw = initialYaw;
        _pitch = ClampPitch(initialPitch);
        _currentDistance = distance;
        // No target is set yet at this point, so this leaves the camera and listener disabled.
        ApplyRenderingState();
    }

    private void LateUpdate()
    {
        // Without a target or while rendering is off, only the curvature state is reapplied and
        // the transform is left where it is.
        if (!_renderingActive || !_target)
        {
            ApplyCurvatureState();
            return;
        }

        // Look and auto-turn are skipped when deltaTime is zero and in curved view, which holds
        // fixed angles.
        if (Time.deltaTime > 0f && !_curvedViewActive)
        {
            Vector2 look = ReadLookInput();
            if (look.sqrMagnitude > 0f)
            {
                // Subtracting y makes upward mouse or finger motion reduce pitch, tilting the view
                // toward level.
                _yaw += look.x;
                _pitch = ClampPitch(_pitch - look.y);
                // Unscaled time keeps the assist delay independent of Time.timeScale.
                _lastManualLookTime = Time.unscaledTime;
            }
            else if (Time.unscaledTime - _lastManualLookTime >= manualLookAssistDelay)
            {
                // Squaring while keeping the sign softens small stick values: x 0.5 gives 0.25, so
                // at speed 18 the yaw turns 4.5 degrees per second.
                float turnInput = _moveInput.x * Mathf.Abs(_moveInput.x);
                _yaw += turnInput * lateralTurnSpeed * Time.deltaTime;
            }
        }

        // Keeps yaw in [0, 360), e.g. 370 becomes 10 and -10 becomes 350.
        _yaw = Mathf.Repeat(_yaw, 360f);
        Vector3 desiredPivot = _target.position + Vector3.up * ActivePivotHeight;
        // The first frame after a target change snaps to the pivot instead of smoothing from a
        // stale one.
        if (!_pivotInitialized)
        {
            _smoothedPivot = desiredPivot;
            _pivotInitialized = true;
        }
        else
        {
            float follow = 1f - Mathf.Exp(
                -followSharpness * Time.deltaTime);
            _smoothedPivot = Vector3.Lerp(_smoothedPivot, desiredPivot, follow);
        }

        Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);
        // Direction from the pivot toward the camera, the reverse of the view direction.
        Vector3 outward = -(rotation * Vector3.forward);
        float allowedDistance = GetCollisionDistance(_smoothedPivot, outward);

        // Shorten immediately when geometry is behind the camera; lengthen gently afterwards.
        if (allowedDistance < _currentDistance)
        {
            _currentDistance = allowedDistance;
        }
        else
        {
            // Same frame-rate independent blend as the pivot follow, at the recovery rate.
            float recovery = 1f - Mathf.Exp(
                -collisionRecoverySharpness * Time.deltaTime);
            _currentDistance = Mathf.Lerp(
                _currentDistance, allowedDistance, recovery);
        }

        Vector3 position = _smoothedPivot + outward * _currentDistance;
        transform.SetPositionAndRotation(position, rotation);
        // Runs after the transform update so the culling matrix is built from this frame's view
        // matrix.
        ApplyCurvatureState();
    }

    public void ToggleCurvedView()
    {
        SetCurvedView(!_curvedViewActive);
    }

    public void SetCurvedView(bool active)
    {
        // Repeated calls with the same state return early, so the saved free angles are never
        // overwritten by curved ones.
        if (_curvedViewActive == active)
        {
            return;
        }

        if (active)
        {
            _savedFreeYaw = _yaw;
            _savedFreePitch = _pitch;
            _yaw = Mathf.Repeat(curvedViewYaw, 360f);
            _pitch = ClampPitch(curvedViewPitch);
        }
        else
        {
            _yaw = _savedFreeYaw;
            _pitch = _savedFreePitch;
        }

        _curvedViewActive = active;
        // Drops finger tracking so a touch begun in one mode does not steer the other.
        _cameraTouchId = int.MinValue;
        if (_target)
        {
            SnapToTarget();
        }
        ApplyCurvatureState();
    }
    public void SetTarget(Transform newTarget)
    {
        // Compared by reference: a destroyed target equals null, and must still be cleared.
        if (ReferenceEquals(_target, newTarget))
        {
            return;
        }

        _target = newTarget;
        // Resetting here makes the pivot start at the new target and the distance at full length,
        // not from the old target.
        _pivotInitialized = false;
        _currentDistance = ActiveDistance;
        if (_target)
        {
            SnapToTarget();
        }
        ApplyRenderingState();
    }

    /// <summary>
    /// Places the camera at once at the current angles, with distance already limited by collision,
    /// so nothing blends in from an old position.
    /// </summary>
    private void SnapToTarget()
    {
        _smoothedPivot = _target.position + Vector3.up * ActivePivotHeight;
        _pivotInitialized = true;
        Quaternion rotation = Quaternion.Euler(_pitch, _yaw, 0f);
        Vector3 outward = -(rotation * Vector3.forward);
        _currentDistance = GetCollisionDistance(_smoothedPivot, outward);
        Vector3 position = _smoothedPivot + outward * _currentDistance;
        transform.SetPositionAndRotation(position, rotation);
    }

    public void SetMoveInput(Vector2 input)
    {
        _moveInput = input;
    }

    public void GetPose(out Vector3 position, out Vector3 forward)
    {
        position = transform.position;
        forward = transform.forward;
    }

    public void RestorePose(Vector3 position, Vector3 forward)
    {
        // Forward vectors shorter than 0.5 are ignored.
        if (forward.sqrMagnitude < 0.25f) return;
        Vector3 euler = Quaternion.LookRotation(forward.normalized, Vector3.up).eulerAngles;
        _yaw = Mathf.Repeat(euler.y, 360f);
        // eulerAngles reports 0 to 360, so 350 becomes -10 before clamping into the pitch range.
        _pitch = ClampPitch(euler.x > 180f ? euler.x - 360f : euler.x);
        // With no target, the pivot is set ActiveDistance along forward from the given position.
        _smoothedPivot = _target
            ? _target.position + Vector3.up * ActivePivotHeight
            : position + forward.normalized * ActiveDistance;
        _pivotInitialized = true;
        // With a target, the distance is the actual gap capped at ActiveDistance; LateUpdate then
        // adjusts it by the collision rules.
        _currentDistance = _target
            ? Mathf.Clamp(Vector3.Distance(position, _smoothedPivot), 0f, ActiveDistance)
            : ActiveDistance;
        // The given position is applied as is; LateUpdate later recomputes it from the pivot and
        // angles.
        transform.SetPositionAndRotation(position, Quaternion.Euler(_pitch, _yaw, 0f));
    }

    /// <summary>
    /// Uses yaw only, so camera pitch never tilts ground movement; input (1, 1) has length about
    /// 1.41 before clamping to 1.
    /// </summary>
    public Vector3 GetCameraRelativeMoveInput(Vector2 input)
    {
        Quaternion yawRotation = Quaternion.Euler(0f, _yaw, 0f);
        Vector3 forward = yawRotation * Vector3.forward;

        Vector3 direction = yawRotation * Vector3.right * input.x
                          + forward * input.y;

        // Diagonals stay <= 1, while cardinal inputs retain authored speed.
        return Vector3.ClampMagnitude(direction, 1f);
    }

    /// <summary>
    /// The camera is snapped before it is enabled, so the first rendered frame already shows it in
    /// place.
    /// </summary>
    public void SetRenderingActive(bool active)
    {
        _renderingActive = active;
        if (active && _target)
        {
            SnapToTarget();
        }
        ApplyRenderingState();
        if (!active)
        {
            _cameraTouchId = int.MinValue;
        }
        ApplyCurvatureState();
    }

    private void ApplyRenderingState()
    {
        // A destroyed target compares equal to null here, so it disables the camera and listener
        // as well.
        bool enabled = _renderingActive && _target != null;
        controlledCamera.enabled = enabled;
        if (_audioListener)
        {
            _audioListener.enabled = enabled;
        }
    }

    private Vector2 ReadLookInput()
    {
        // Mobile reads touches; other platforms look only while the right mouse button is held.
        if (Application.isMobilePlatform)
        {
            return ReadTouchLookInput();
        }

        if (!Input.GetMouseButton(1))
        {
            return Vector2.zero;
        }

        return new Vector2(
            Input.GetAxis("Mouse X") * mouseLookSensitivity,
            Input.GetAxis("Mouse Y") * mouseLookSensitivity);
    }

    /// <summary>
    /// Claims the first touch that has just begun on the right half of the screen and is not over
    /// UI, then returns that finger's movement since the last frame, scaled by
    /// touchLookSensitivity.
    /// </summary>
    private Vector2 ReadTouchLookInput()
    {
        if (_cameraTouchId == int.MinValue)
        {
            for (int i = 0; i < Input.touchCount; i++)
            {
                Touch candidate = Input.GetTouch(i);
                if (candidate.phase != TouchPhase.Began ||
                    candidate.position.x < Screen.width * 0.5f)
                {
                    continue;
                }

                // Touches that begin over a UI element never start camera look.
                if (EventSystem.current &&
                    EventSystem.current.IsPointerOverGameObject(candidate.fingerId))
                {
                    continue;
                }

                _cameraTouchId = candidate.fingerId;
                _previousTouchPosition = candidate.position;
                break;
            }
        }

        if (_cameraTouchId == int.MinValue)
        {
            return Vector2.zero;
        }

        for (int i = 0; i < Input.touchCount; i++)
        {
            Touch touch = Input.GetTouch(i);
            if (touch.fingerId != _cameraTouchId)
            {
                continue;
            }

            // An ended or canceled finger releases ownership and adds no rotation that frame.
            if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled)
            {
                _cameraTouchId = int.MinValue;
                return Vector2.zero;
            }

            Vector2 delta = touch.position - _previousTouchPosition;
            _previousTouchPosition = touch.position;
            return delta * touchLookSensitivity;
        }

        // The tracked finger is no longer reported, so ownership is released.
        _cameraTouchId = int.MinValue;
        return Vector2.zero;
    }

    private float ClampPitch(float value)
    {
        float min = Mathf.Min(pitchRange.x, pitchRange.y);
        float max = Mathf.Max(pitchRange.x, pitchRange.y);
        return Mathf.Clamp(value, min, max);
    }
    private float GetCollisionDistance(Vector3 pivot, Vector3 direction)
    {
        // Casts from the pivot out to full distance; each hit limits the allowed distance to its
        // hit distance minus padding, never below zero.
        float maxDistance = ActiveDistance;
        int hitCount = Physics.SphereCastNonAlloc(
            pivot, collisionRadius, direction, _collisionHits, maxDistance,
            collisionMask, QueryTriggerInteraction.Ignore);

        float allowed = maxDistance;
        for (int i = 0; i < hitCount; i++)
        {
            Collider hitCollider = _collisionHits[i].collider;
            // Hits on the target itself or its children are skipped so the character does not push
            // the camera in.
            if (!hitCollider || hitCollider.transform.IsChildOf(_target))
            {
                continue;
            }

            // E.g. a wall hit at 4.0 with padding 0.05 allows 3.95; with no hits the full distance
            // is kept.
            allowed = Mathf.Min(
                allowed,
                Mathf.Max(0f, _collisionHits[i].distance - collisionPadding));
        }

        return allowed;
    }

    private void ApplyCurvatureState()
    {
        // Curvature needs curved view, active rendering and a target together; otherwise all four
        // values are zeroed and culling is reset.
        bool enabled = _curvedViewActive && _renderingActive && _target;

        Shader.SetGlobalFloat(
            CurveForwardOffsetId,
            enabled ? curveForwardOffset : 0f);

        Shader.SetGlobalFloat(
            CurveForwardPowerId,
            enabled ? curveForwardPower : 0f);

        Shader.SetGlobalFloat(
            CurveSideOffsetId,
            enabled ? curveSideOffset : 0f);

        Shader.SetGlobalFloat(
            CurveSidePowerId,
            enabled ? curveSidePower : 0f);

        if (!enabled)
        {
            if (controlledCamera)
            {
                controlledCamera.ResetCullingMatrix();
            }
            return;
        }

        Shader.SetGlobalVector(
            PlayerPositionId,
            _target.position);

        float originalFov = controlledCamera.fieldOfView;

        // Keep the camera's horizontal field of view.
        float horizontalAmount =
            Mathf.Tan(Mathf.Deg2Rad * originalFov * 0.5f)
            * controlledCamera.aspect;

        // Expand only the vertical culling FOV.
        float cullingFov = Mathf.Min(
            179f,
            originalFov * curveCullingFovMultiplier);

        float verticalAmount =
            Mathf.Tan(Mathf.Deg2Rad * cullingFov * 0.5f);

        // Oblique frustums do not converge at the exact same point as Unity's cull FOV,
        // so the horizontal culling range also needs a little extra room.
        float cullingAspect =
            horizontalAmount
            * curveCullingAspectMultiplier
            / verticalAmount;

        // Example: FOV 60 at aspect 16/9 gives horizontal amount tan 30 * 1.778 ≈ 1.026; the
        // culling FOV of 90 gives vertical amount 1; the culling aspect is 1.026 * 1.3 ≈ 1.334.
        Matrix4x4 expandedProjection =
            Matrix4x4.Perspective(
                cullingFov,
                cullingAspect,
                controlledCamera.nearClipPlane,
                controlledCamera.farClipPlane);

        // Only the culling matrix changes; the projection used for drawing stays as the camera has
        // it.
        controlledCamera.cullingMatrix =
            expandedProjection
            * controlledCamera.worldToCameraMatrix;
    }

    /// <summary>
    /// Shader globals are shared by every material, so they are zeroed while this controller is
    /// off.
    /// </summary>
    private void OnDisable()
    {
        ResetCurvatureState();
    }

    private void OnDestroy()
    {
        ResetCurvatureState();
         // Cleared only if it still refers to this object, so a controller registered later is
         // kept.
         if (Instance == this)
        {
            Instance = null;
        }
    }

    private void ResetCurvatureState()
    {
        Shader.SetGlobalFloat(CurveForwardOffsetId, 0f);
        Shader.SetGlobalFloat(CurveForwardPowerId, 0f);
        Shader.SetGlobalFloat(CurveSideOffsetId, 0f);
        Shader.SetGlobalFloat(CurveSidePowerId, 0f);

        if (controlledCamera)
        {
            controlledCamera.ResetCullingMatrix();
        }
    }
}
