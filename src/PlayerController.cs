using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// One player's character. The local player moves by its own input and reports its state; a remote
/// player follows the state the server reports for it.
/// </summary>
public sealed class PlayerController : MonoBehaviour
{
    [SerializeField] private TMP_Text nameLabel;
    [SerializeField] private float moveSpeed = 4f;
    [SerializeField] private float jumpSpeed = 6f;
    [SerializeField] private float gravity = 20f;
    [SerializeField] private float relaxDelay = 4f;
    [SerializeField] private int relaxPoseCount = 3;
    [SerializeField] private float remoteFollowSharpness = 10f;
    /// <summary>
    /// A remote player is extrapolated along its last reported velocity for at most this long.
    /// </summary>
    [SerializeField] private float maxPredictionTime = 0.25f;

    private Dictionary<PartsType, Parts> partsByType;
    private bool isLocal;
    private Vector3 moveInput;
    private bool jumpRequested;
    private float idleTime;
    private Vector3 networkPosition;
    private Vector3 networkVelocity;
    private float networkStateAge;

    public event Action<int> RelaxChanged;

    public string PlayerName { get; private set; }
    public string Appearance { get; private set; }
    public Vector3 CurrentVelocity { get; private set; }
    public bool IsGrounded { get; private set; } = true;
    public int JumpSequence { get; private set; }
    /// <summary>
    /// The rest pose number, 0 while not resting.
    /// </summary>
    public int RelaxIndex { get; private set; }

    public void Init(string playerName, string appearance, bool isLocal)
    {
        this.isLocal = isLocal;
        SetPlayerName(playerName);
        SetAppearance(appearance);
    }

    public void SetPlayerName(string playerName)
    {
        PlayerName = playerName;
        nameLabel.text = playerName;
    }

    public void SetAppearance(string appearance)
    {
        // Found on first use, since Init can run before Awake on a view created inactive.
        partsByType ??= Parts.FindAll(transform);
        Appearance = appearance;
        Parts.ApplyAppearance(partsByType, appearance);
    }

    /// <summary>
    /// A horizontal direction of length 0 to 1.
    /// </summary>
    public void SetMoveInput(Vector3 input)
    {
        moveInput = input;
    }

    public void RequestJump()
    {
        jumpRequested = true;
    }

    public void StopMovement()
    {
        moveInput = Vector3.zero;
        jumpRequested = false;
        CurrentVelocity = Vector3.zero;
    }

    public void Tick(float deltaTime)
    {
        if (isLocal)
            TickLocal(deltaTime);
        else
            TickRemote(deltaTime);
    }

    public void SetNetworkState(Vector3 position, Vector3 velocity, bool grounded, int jump)
    {
        if (isLocal)
            return;

        networkPosition = position;
        networkVelocity = velocity;
        networkStateAge = 0f;
        CurrentVelocity = velocity;
        IsGrounded = grounded;
        JumpSequence = jump;
    }

    public void SetNetworkRelax(int relax)
    {
        if (!isLocal)
            RelaxIndex = relax;
    }

    private void TickLocal(float deltaTime)
    {
        Vector3 horizontal = new Vector3(moveInput.x, 0f, moveInput.z) * moveSpeed;
        float vertical = CurrentVelocity.y - gravity * deltaTime;
        if (jumpRequested && IsGrounded)
        {
            vertical = jumpSpeed;
            JumpSequence++;
        }
        jumpRequested = false;

        Vector3 position = transform.position + new Vector3(horizontal.x, vertical, horizontal.z) * deltaTime;
        // The ground is the plane at height 0.
        IsGrounded = position.y <= 0f;
        if (IsGrounded)
        {
            position.y = 0f;
            vertical = 0f;
        }

        transform.position = position;
        CurrentVelocity = new Vector3(horizontal.x, vertical, horizontal.z);
        FaceTowards(horizontal);
        UpdateRelax(deltaTime);
    }

    private void TickRemote(float deltaTime)
    {
        networkStateAge += deltaTime;
        Vector3 target = networkPosition + networkVelocity * Mathf.Min(networkStateAge, maxPredictionTime);
        target.y = Mathf.Max(target.y, 0f);
        // Frame-rate independent: the same share of the gap is closed per second at any frame rate.
        float follow = 1f - Mathf.Exp(-remoteFollowSharpness * deltaTime);
        transform.position = Vector3.Lerp(transform.position, target, follow);
        FaceTowards(new Vector3(networkVelocity.x, 0f, networkVelocity.z));
    }

    private void FaceTowards(Vector3 direction)
    {
        if (direction.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
    }

    /// <summary>
    /// After relaxDelay seconds standing still a random rest pose (1 to relaxPoseCount) is taken;
    /// moving or jumping ends it with 0.
    /// </summary>
    private void UpdateRelax(float deltaTime)
    {
        bool moving = CurrentVelocity.sqrMagnitude > 0.0025f || !IsGrounded;
        if (moving)
        {
            idleTime = 0f;
            if (RelaxIndex != 0)
                SetRelax(0);
            return;
        }

        idleTime += deltaTime;
        if (RelaxIndex == 0 && idleTime >= relaxDelay)
            SetRelax(UnityEngine.Random.Range(1, relaxPoseCount + 1));
    }

    private void SetRelax(int relax)
    {
        RelaxIndex = relax;
        RelaxChanged?.Invoke(relax);
    }
}
