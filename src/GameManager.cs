/*
 * Runs the client side of a multiplayer session over one authenticated WebSocket, turning server
 * snapshots into player views and sending local movement, camera pose, appearance and relax state
 * back. Update drives each frame in order: it applies queued server text, retries the connection
 * when due, then moves the local player and throttles outgoing messages. A background receive loop
 * only decodes text into a concurrent queue, tagging each message with a connection generation.
 * DisposeConnection bumps that generation, so text from any replaced socket is dropped instead of
 * applied. Pausing, losing the connection or clearing the session destroys every view and resets
 * per-session send state through ClearPlayerViews.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public class GameManager : AddressableInstance<GameManager>
{
    /// <summary>
    /// Minimum gap in seconds between move messages, about fifteen per second.
    /// </summary>
    private const float SendInterval = 0.066f;
    private const float MaxReconnectDelay = 15f;
    private const string ServerDomain = "api.game-server.example";

    [Header("Scene References")]
    [SerializeField] private PlayerController playerPrefab;
    [SerializeField] private CameraController gameCamera;

    protected override Transform Parent => GameEntry.Instance.sceneContainer;

    /// <summary>
    /// Views keyed by server player id, including the local player once the welcome message has set
    /// localPlayerId.
    /// </summary>
    private readonly Dictionary<int, PlayerController> playerViews = new();
    /// <summary>
    /// Hands complete text messages from the receive loop to Update, where they are applied during
    /// the frame.
    /// </summary>
    private readonly ConcurrentQueue<IncomingServerMessage> incomingMessages = new();
    /// <summary>
    /// Lets only one send use the socket at a time, since overlapping sends on a ClientWebSocket
    /// are not allowed.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private ClientWebSocket socket;
    private CancellationTokenSource lifetime;
    private int localPlayerId;
    private float nextMoveSend;
    private float nextPoseSend;
    private Vector3 lastSentCameraPosition;
    private Vector3 lastSentCameraForward;
    private bool hasSentCameraPose;
    private string playerName;
    private string accessToken;
    private bool connecting;
    /// <summary>
    /// Volatile because the receive loop sets it and Update reads and clears it.
    /// </summary>
    private volatile bool connectionEnded;
    private bool appearanceSelectionActive;
    private bool applicationPaused;
    private bool shuttingDown;
    private int reconnectAttempt;
    private float nextReconnectAt;
    private bool lastSentMoving;
    private int nextMoveSequence;
    /// <summary>
    /// Incremented by every DisposeConnection; queued messages whose stamp no longer matches are
    /// discarded.
    /// </summary>
    private int connectionGeneration;
    /// <summary>
    /// Highest snapshot number applied so far; zero accepts any positive snapshot.
    /// </summary>
    private long lastAppliedSnapshotSequence;

    /// <summary>
    /// Outgoing payload serialized by JsonUtility; each message type fills only the fields it needs
    /// and leaves the rest at their defaults.
    /// </summary>
    [Serializable]
    private sealed class ClientMessage
    {
        public string type;
        public string name;
        public string appearance;
        public int moveSequence;
        public float clientTime;
        public float x;
        public float y;
        public float z;
        public float vx;
        public float vy;
        public float vz;
        public bool grounded;
        public int jump;
        public int relax;
        public float cameraX;
        public float cameraY;
        public float cameraZ;
        public float forwardX;
        public float forwardY;
        public float forwardZ;
    }

    [Serializable]
    private sealed class ServerMessage
    {
        public string type;
        public int playerId;
        public long snapshotSequence;
        public PlayerData[] players;
    }

    /// <summary>
    /// Stores a raw message together with the generation of the socket that received it.
    /// </summary>
    private readonly struct IncomingServerMessage
    {
        public IncomingServerMessage(int connectionGeneration, string json)
        {
            ConnectionGeneration = connectionGeneration;
            Json = json;
        }

        public int ConnectionGeneration { get; }
        public string Json { get; }
    }

    /// <summary>
    /// One player's state inside a server snapshot; the camera fields matter only when hasSavedPose
    /// is set.
    /// </summary>
    [Serializable]
    private sealed class PlayerData
    {
        public int id;
        public string name;
        public string appearance;
        public int moveSequence;
        public float x;
        public float y;
        public float z;
        public float vx;
        public float vy;
        public float vz;
        public bool grounded;
        public int jump;
        public int relax;
        public bool hasSavedPose;
        public float cameraX;
        public float cameraY;
        public float cameraZ;
        public float forwardX;
        public float forwardY;
        public float forwardZ;
    }

    private void Awake()
    {
        // Keeps Update and the socket running while the window is unfocused.
        Application.runInBackground = true;
        // Default name until a nickname arrives; Random.Range with ints excludes its upper bound,
        // so it ranges from Player-1000 to Player-9998.
        playerName = "Player-" + UnityEngine.Random.Range(1000, 9999);
    }

    public void SetAuthenticatedSession(string token, string nickname)
    {
        // A null token becomes empty, which every connect and reconnect check treats as logged
        // out.
        accessToken = token ?? string.Empty;
        playerName = string.IsNullOrWhiteSpace(nickname) ? playerName : nickname.Trim();
    }

    public void ClearAuthenticatedSession()
    {
        // With an empty token, TryReconnect and ScheduleReconnect both stop, so nothing reconnects
        // until a new session is set.
        accessToken = string.Empty;
        localPlayerId = 0;
        connectionEnded = false;
        ClearPlayerViews();
        DisposeConnection();
    }

    /// <summary>
    /// Hides the local player and stops camera rendering while appearance is being chosen;
    /// StopMovement runs before hiding so the hidden view keeps no velocity.
    /// </summary>
    public void SetAppearanceSelectionActive(bool active)
    {
        appearanceSelectionActive = active;
        if (localPlayerId != 0 && playerViews.TryGetValue(localPlayerId, out PlayerController localPlayer))
        {
            if (active)
                localPlayer.StopMovement();
            localPlayer.gameObject.SetActive(!active);
        }

        if (gameCamera)
            gameCamera.SetRenderingActive(!active);
    }

    public bool TryGetLocalPlayerPosition(out Vector3 position)
    {
        if (localPlayerId != 0 && playerViews.TryGetValue(localPlayerId, out PlayerController localPlayer))
        {
            position = localPlayer.transform.position;
            return true;
        }

        position = default;
        return false;
    }

    private void Update()
    {
        // Applying server messages first means a lost connection is torn down before a reconnect
        // is attempted in the same frame.
        PumpNetworkMessages();
        TryReconnect();
        UpdateLocalPlayer();
    }

    private void OnApplicationPause(bool paused)
    {
        applicationPaused = paused;
        if (paused)
        {
            // Teardown while paused; clearing connectionEnded stops the next Update from
            // scheduling a reconnect for the socket already being disposed.
            connectionEnded = false;
            localPlayerId = 0;
            ClearPlayerViews();
            DisposeConnection();
        }
        else
        {
            // Resuming resets the backoff and connects at once instead of waiting out an earlier
            // delay.
            reconnectAttempt = 0;
            nextReconnectAt = 0f;
            Connect();
        }
    }

    private void UpdateLocalPlayer()
    {
        if (localPlayerId == 0 || !playerViews.TryGetValue(localPlayerId, out PlayerController localPlayer))
            return;

        // Keyboard and on-screen joystick are added and clamped to length one, so pressing both
        // never moves faster than either alone.
        Vector2 keyboard = appearanceSelectionActive
            ? Vector2.zero
            : new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
        Vector2 joystick = !appearanceSelectionActive && UIGame.Instance
            ? UIGame.Instance.MoveInput
            : Vector2.zero;
        Vector2 input = Vector2.ClampMagnitude(keyboard + joystick, 1f);
        Vector3 moveInput = gameCamera ? gameCamera.GetCameraRelativeMoveInput(input) : new Vector3(input.x, 0f, input.y);
        bool jumpRequested = !appearanceSelectionActive && (Input.GetButtonDown("Jump") ||
            UIGame.Instance && UIGame.Instance.ConsumeJumpPressed());

        localPlayer.SetMoveInput(moveInput);
        if (jumpRequested)
            localPlayer.RequestJump();
        // Remote views are ticked here as well, so they keep moving between snapshots.
        foreach (PlayerController playerView in playerViews.Values)
        {
            if (playerView && playerView.isActiveAndEnabled)
                playerView.Tick(Time.deltaTime);
        }

        // Squared speed above 0.0025 means faster than 0.05 units per second counts as moving.
        bool localMoving = localPlayer.CurrentVelocity.sqrMagnitude > 0.0025f;
        bool cameraPoseChanged = TryGetChangedCameraPose(out Vector3 cameraPosition, out Vector3 cameraForward);
        // Sends at most once per interval, and only while moving, on the frame movement stops
        // (lastSentMoving differs), or when the camera moved; a player standing still with a still
        // camera sends nothing.
        if (Time.time >= nextMoveSend && ((localMoving || lastSentMoving != localMoving) || cameraPoseChanged))
        {
            nextMoveSend = Time.time + SendInterval;
            lastSentMoving = localMoving;
            Vector3 localPosition = localPlayer.transform.position;
            Vector3 localVelocity = localPlayer.CurrentVelocity;
            var message = new ClientMessage
            {
                type = "move",
                moveSequence = ++nextMoveSequence,
                clientTime = Time.realtimeSinceStartup,
                x = localPosition.x,
                y = localPosition.y,
                z = localPosition.z,
                vx = localVelocity.x,
                vy = localVelocity.y,
                vz = localVelocity.z,
                grounded = localPlayer.IsGrounded,
                jump = localPlayer.JumpSequence
            };
            AddCameraPose(message, cameraPosition, cameraForward);
            SendAsync(message);
        }
        // A pose message goes out every five seconds regardless of movement, carrying the camera
        // even when nothing changed.
        if (Time.time >= nextPoseSend)
        {
            nextPoseSend = Time.time + 5f;
            var pose = new ClientMessage { type = "pose" };
            AddCameraPose(pose, cameraPosition, cameraForward);
            SendAsync(pose);
        }

        if (gameCamera)
            gameCamera.SetMoveInput(input);
    }

    private bool TryGetChangedCameraPose(out Vector3 position, out Vector3 forward)
    {
        if (!gameCamera)
        {
            position = default;
            forward = Vector3.forward;
            return false;
        }

        gameCamera.GetPose(out position, out forward);
        // Reports a change before the first send, or when the camera moved more than 0.01 units
        // (0.0001 squared) or its forward vector shifted more than 0.001 (0.000001 squared).
        return !hasSentCameraPose ||
            (position - lastSentCameraPosition).sqrMagnitude > 0.0001f ||
            (forward - lastSentCameraForward).sqrMagnitude > 0.000001f;
    }

    private void AddCameraPose(ClientMessage message, Vector3 position, Vector3 forward)
    {
        message.cameraX = position.x;
        message.cameraY = position.y;
        message.cameraZ = position.z;
        message.forwardX = forward.x;
        message.forwardY = forward.y;
        message.forwardZ = forward.z;
        // Remembers what was sent so TryGetChangedCameraPose compares against the last message
        // rather than the last frame.
        lastSentCameraPosition = position;
        lastSentCameraForward = forward;
        hasSentCameraPose = true;
    }

    private async Task ConnectAsync()
    {
        // Skips when a connect is already running or a socket is open, so calls from Connect and
        // TryReconnect in the same frame do not start two sockets.
        if (shuttingDown || applicationPaused || string.IsNullOrWhiteSpace(accessToken) ||
            connecting || socket != null && socket.State == WebSocketState.Open)
            return;

        connecting = true;
        connectionEnded = false;
        try
        {
            if (string.IsNullOrWhiteSpace(ServerDomain))
                throw new InvalidOperationException("请先在 Inspector 中填写 HTTPS 服务器域名。");

            DisposeConnection();
            // Read after DisposeConnection has bumped the counter, so this socket's messages carry
            // the generation Update will accept.
            int activeConnectionGeneration = Volatile.Read(ref connectionGeneration);
            CancellationTokenSource activeLifetime = new();
            ClientWebSocket activeSocket = new();
            lifetime = activeLifetime;
            socket = activeSocket;
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new InvalidOperationException("请先登录账号。");
            activeSocket.Options.SetRequestHeader("Authorization", "Bearer " + accessToken);
            Uri endpoint = new($"wss://{ServerDomain.Trim()}/game");
            await activeSocket.ConnectAsync(endpoint, activeLifetime.Token);
            // Another disposal or a pause during the handshake replaced or invalidated this
            // socket; stopping here keeps it from sending join or starting a receive loop.
            if (socket != activeSocket || applicationPaused || shuttingDown)
                return;

            reconnectAttempt = 0;
            nextReconnectAt = 0f;
            // Join is sent before the receive loop starts; the player is only known locally once
            // the server's welcome message is applied.
            await SendAsync(new ClientMessage { type = "join", name = playerName });
            _ = ReceiveLoopAsync(activeSocket, activeConnectionGeneration, activeLifetime.Token);
        }
        catch (Exception exception)
        {
            Debug.LogError($"连接服务器失败，目标地址: wss://{ServerDomain.Trim()}/game");
            Debug.LogException(exception);
            // A failed attempt is torn down and the next one is timed by the backoff, not retried
            // on the next frame.
            DisposeConnection();
            ScheduleReconnect();
        }
        finally
        {
            connecting = false;
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket activeSocket, int activeConnectionGeneration,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[8 * 1024];
        var builder = new StringBuilder();
        // The decoder keeps a character that a read cuts in two until its last bytes arrive.
        Decoder decoder = Encoding.UTF8.GetDecoder();
        // Sized for the most characters a full buffer can decode to, so each GetChars call fits in
        // one pass.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            while (activeSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                WebSocketReceiveResult result = await activeSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;

                builder.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                // Frames are gathered in the builder until EndOfMessage, so a message larger than
                // 8 KB reaches the queue whole.
                if (result.EndOfMessage)
                {
                    incomingMessages.Enqueue(new IncomingServerMessage(activeConnectionGeneration, builder.ToString()));
                    builder.Clear();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Debug.LogWarning("服务器连接中断: " + exception.Message);
        }
        finally
        {
            // Only the current socket reports its end; a loop for a replaced socket finishing late
            // must not tear down its successor.
            if (socket == activeSocket)
                connectionEnded = true;
        }
    }

    private async Task SendAsync(ClientMessage message)
    {
        // Takes the socket and lifetime once so a disposal mid-call cannot switch them under this
        // send.
        ClientWebSocket activeSocket = socket;
        CancellationTokenSource activeLifetime = lifetime;
        if (activeSocket == null || activeLifetime == null || activeSocket.State != WebSocketState.Open)
            return;

        byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(message));
        try
        {
            // Waiting on the lock uses the lifetime token, so queued sends are abandoned when the
            // connection is disposed.
            await sendLock.WaitAsync(activeLifetime.Token);
            try
            {
                await activeSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, activeLifetime.Token);
            }
            finally
            {
                sendLock.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Debug.LogWarning("发送消息失败: " + exception.Message);
        }
    }

    private void PumpNetworkMessages()
    {
        int activeGeneration = Volatile.Read(ref connectionGeneration);
        while (incomingMessages.TryDequeue(out IncomingServerMessage message))
        {
            // Messages from a socket disposed since they were queued belong to an old session and
            // are dropped.
            if (message.ConnectionGeneration != activeGeneration)
                continue;
            ApplyServerMessage(message.Json);
        }

        if (!connectionEnded)
            return;

        connectionEnded = false;
        localPlayerId = 0;
        ClearPlayerViews();
        DisposeConnection();
        ScheduleReconnect();
    }

    private void TryReconnect()
    {
        // Runs every frame; with nextReconnectAt at zero this is also what starts the first
        // connection after a token is set.
        if (shuttingDown || applicationPaused || connecting || string.IsNullOrWhiteSpace(accessToken) ||
            Time.unscaledTime < nextReconnectAt)
            return;
        if (socket == null || socket.State != WebSocketState.Open)
            _ = ConnectAsync();
    }

    private void ScheduleReconnect()
    {
        if (shuttingDown || applicationPaused || string.IsNullOrWhiteSpace(accessToken))
            return;

        // The delay doubles with each attempt and is capped: attempts 0 to 4 wait 1, 2, 4, 8, then
        // 15 instead of 16 seconds.
        float delay = Mathf.Min(MaxReconnectDelay, Mathf.Pow(2f, reconnectAttempt));
        reconnectAttempt++;
        // Unscaled time keeps the backoff running even when the game's time scale is zero.
        nextReconnectAt = Time.unscaledTime + delay;
    }

    private void DisposeConnection()
    {
        // Bumping the generation first makes any message still in the queue from this socket stale
        // before it is released.
        Interlocked.Increment(ref connectionGeneration);
        lifetime?.Cancel();
        socket?.Dispose();
        socket = null;
        lifetime?.Dispose();
        lifetime = null;
    }

    private async void OnDestroy()
    {
        shuttingDown = true;
        localPlayerId = 0;
        ClearPlayerViews();
        // With no lifetime there is no connection to close.
        if (lifetime == null)
            return;

        // Cancelling first ends the receive loop and pending sends; the close uses
        // CancellationToken.None so it is not cancelled too.
        lifetime.Cancel();
        try
        {
            if (socket != null && socket.State == WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client quit", CancellationToken.None);
        }
        catch
        {
        }
        finally
        {
            DisposeConnection();
        }
    }

    /// <summary>
    /// True only after a welcome message; an open socket that has not yet been welcomed counts as
    /// not connected.
    /// </summary>
    public bool IsConnected => localPlayerId != 0;
    public bool IsConnecting => connecting;
    public bool IsLocalPlayerReady => localPlayerId != 0 &&
        playerViews.TryGetValue(localPlayerId, out PlayerController localPlayer) && localPlayer;

    public void Connect() => _ = ConnectAsync();

    private void ApplyServerMessage(string json)
    {
        var message = JsonUtility.FromJson<ServerMessage>(json);
        // Only positive snapshot numbers are ordered: after applying 7, snapshots 7 or 6 are
        // ignored, while a message with 0 always passes.
        if (message.snapshotSequence > 0)
        {
            if (message.snapshotSequence <= lastAppliedSnapshotSequence)
                return;
            lastAppliedSnapshotSequence = message.snapshotSequence;
        }
        if (message.type == "welcome")
        {
            localPlayerId = message.playerId;
        }
        else if (localPlayerId == 0)
        {
            return;
        }

        // A message with no players array returns here and leaves all current views in place.
        if (message.players == null) return;
        var activeIds = new HashSet<int>();

        foreach (var data in message.players)
        {
            activeIds.Add(data.id);
            if (!playerViews.TryGetValue(data.id, out PlayerController playerView))
            {
                playerView = CreatePlayerView(data);
                playerViews.Add(data.id, playerView);
            }
            else if (!string.Equals(playerView.Appearance, data.appearance))
            {
                playerView.SetAppearance(data.appearance);
            }

            if (!string.Equals(playerView.PlayerName, data.name))
            {
                playerView.SetPlayerName(data.name);
            }

            var position = new Vector3(data.x, data.y, data.z);
            var velocity = new Vector3(data.vx, data.vy, data.vz);
            playerView.SetNetworkState(position, velocity, data.grounded, data.jump);
            playerView.SetNetworkRelax(data.relax);
        }

        // Removals are collected first because the dictionary cannot change while its keys are
        // enumerated.
        var stale = new List<int>();
        foreach (int id in playerViews.Keys)
        {
            if (!activeIds.Contains(id))
                stale.Add(id);
        }

        // Any view missing from this snapshot is destroyed, including the local player if the
        // server left it out.
        foreach (int id in stale)
        {
            Destroy(playerViews[id].gameObject);
            playerViews.Remove(id);
        }
    }

    public void UpdateLocalAppearance(string appearance)
    {
        // The local view changes at once instead of waiting for the server to echo the new
        // appearance.
        if (localPlayerId != 0 && playerViews.TryGetValue(localPlayerId, out PlayerController playerView))
            playerView.SetAppearance(appearance);
        SendAsync(new ClientMessage { type = "appearance", appearance = appearance });
    }

    private PlayerController CreatePlayerView(PlayerData player)
    {
        PlayerController playerView = Instantiate(playerPrefab, transform);
        GameObject go = playerView.gameObject;
        go.name = "Player_" + player.id;

        go.transform.position = new Vector3(player.x, player.y, player.z);
        // A local player created during appearance selection starts hidden, matching
        // SetAppearanceSelectionActive.
        go.SetActive(!appearanceSelectionActive || player.id != localPlayerId);
        playerView.Init(player.name, player.appearance, player.id == localPlayerId);

        if (player.id == localPlayerId)
        {
            // Only the local view reports relax changes back to the server.
            playerView.RelaxChanged += SendRelaxState;
            if (gameCamera)
            {
                gameCamera.SetTarget(playerView.transform);
                // A pose saved on the server is restored only when the view is created, not on
                // later snapshots.
                if (player.hasSavedPose)
                    gameCamera.RestorePose(
                        new Vector3(player.cameraX, player.cameraY, player.cameraZ),
                        new Vector3(player.forwardX, player.forwardY, player.forwardZ));
            }
        }

        playerView.SetNetworkState(new Vector3(player.x, player.y, player.z),
            new Vector3(player.vx, player.vy, player.vz), player.grounded, player.jump);
        playerView.SetNetworkRelax(player.relax);
        return playerView;
    }

    private void SendRelaxState(int relaxIndex) =>
        SendAsync(new ClientMessage { type = "relax", relax = relaxIndex });

    private void ClearPlayerViews()
    {
        // The camera is detached before the views are destroyed so it does not keep targeting a
        // destroyed transform.
        if (gameCamera)
            gameCamera.SetTarget(null);
        foreach (PlayerController playerView in playerViews.Values)
            Destroy(playerView.gameObject);
        playerViews.Clear();
        // Resets send state so the next session starts with move sequence 1, a fresh camera pose
        // send and an accept-all snapshot counter.
        lastSentMoving = false;
        hasSentCameraPose = false;
        nextMoveSequence = 0;
        lastAppliedSnapshotSequence = 0;
    }
}
