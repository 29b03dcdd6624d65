/*
 * Game-world tests against the running server: each builds accounts through the register screen,
 * enters the world with Scene.EnterWorld and watches the local scene, while a Peer plays a second
 * account over its own WebSocket. OtherAccountToken must run before EnterWorld, since it registers
 * and then reloads the scene, deleting the session; EnterWorld needs a loaded scene, so tests
 * without it call Scene.Load first. A Peer's background receive loop keeps the latest players
 * array, which tests read under the same lock to check what the server relayed. Snapshot hands a
 * hand-built snapshot to GameManager's private handler through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

/// <summary>
/// Entering the world and playing together, against the running server; a second player joins
/// through a raw WebSocket with its own account's token.
/// </summary>
public class WorldTests
{
    [Fact]
    public void EnterGameShowsLoadingWhileConnectingThenTheGameWithTheCameraOnThePlayer()
    {
        Scene.Load();
        string name = Scene.Register();
        Scene.Click("enterGameButton");
        // The loading overlay appears at once, before the game overlay exists.
        Scene.Until(() => UILoading.Instance.gameObject.activeSelf);
        float shownAt = Time.unscaledTime;
        Assert.False(UIGame.Instance);
        Scene.Until(() => UIGame.Instance, 20f);
        Assert.True(GameManager.Instance.IsConnected);
        Assert.False(UILoading.Instance.gameObject.activeSelf);
        // The overlay stays for at least its minimum display time, with 0.1 s allowed for frame
        // timing.
        Assert.True(Time.unscaledTime - shownAt >= UILoading.Instance.MinimumDisplayDuration - 0.1f);
        Assert.False(UIAuth.Instance.gameObject.activeSelf);
        Assert.True(Scene.Active("btnLogout"));
        Assert.Equal(CameraController.Instance.controlledCamera, Camera.main);
        // The camera rests 7 units from a point one unit above the player, checked to two decimal
        // places.
        Assert.Equal(7f, CameraDistance(View("N" + name)), 2);
    }

    [Fact]
    public void MoveAndJumpMoveTheLocalPlayerAndReachTheServer()
    {
        // Taken before EnterWorld, because getting the token reloads the scene.
        string token = OtherAccountToken();
        string name = Scene.EnterWorld();
        using var peer = new Peer(token);
        PlayerController me = View("N" + name);
        Input.SetAxis("Horizontal", 1f);
        Input.SetAxis("Vertical", 1f);
        // Half a second with both axes at 1 moves the player into positive x and z before the
        // jump.
        EngineLoop.Run(0.5f);
        Input.SetAxis("Horizontal", 0f);
        Input.SetAxis("Vertical", 0f);
        Input.SetButtonDown("Jump");
        Scene.Until(() => !me.IsGrounded);
        Assert.Equal(1, me.JumpSequence);
        Assert.True(me.transform.position.x > 0.5f && me.transform.position.z > 0.5f);
        // The peer must see both the first jump's sequence and the moved x, as relayed by the
        // server.
        Scene.Until(() => peer.Player("N" + name) is { } p && p.GetProperty("jump").GetInt32() == 1 &&
            p.GetProperty("x").GetSingle() > 0.5f);
        // The camera catches up with the player where it landed.
        Scene.Until(() => me.IsGrounded && Mathf.Abs(CameraDistance(me) - 7f) < 0.01f, 3f);
    }

    [Fact]
    public void ASecondPlayerAppearsFollowsItsMovesAndIsRemovedWhenItLeaves()
    {
        string token = OtherAccountToken();
        Scene.EnterWorld();
        // A name that makes each snapshot span several 8 KB reads, some of which cut a character in two.
        var peer = new Peer(token, new string('岛', 9000));
        Scene.Until(() => View(peer.Name));
        PlayerController other = View(peer.Name);
        // The peer reports an airborne state with jump 1 at (3, 1, 4).
        peer.Send(new { type = "move", moveSequence = 1, x = 3f, y = 1f, z = 4f, grounded = false, jump = 1 });
        Scene.Until(() => other.JumpSequence == 1);
        // Eased towards the new state, not snapped to it.
        Assert.InRange(other.transform.position.x, 0.01f, 2.9f);
        // Within three seconds the eased view settles on the reported position.
        Scene.Until(() => Vector3.Distance(other.transform.position, new Vector3(3f, 1f, 4f)) < 0.01f, 3f);
        // Closing the socket makes the player leave; Unity's null check turns true once the view
        // is destroyed.
        peer.Dispose();
        Scene.Until(() => !other);
    }

    [Fact]
    public void AStillPlayerIsShownRestingToTheOtherUntilItMoves()
    {
        string token = OtherAccountToken();
        string name = Scene.EnterWorld();
        using var peer = new Peer(token);
        PlayerController me = View("N" + name);
        // Left alone, the local player starts a resting pose and sends its index; the peer's copy
        // must match the local RelaxIndex.
        Scene.Until(() => peer.Player("N" + name)?.GetProperty("relax").GetInt32() > 0, 10f);
        Assert.Equal(me.RelaxIndex, peer.Player("N" + name)?.GetProperty("relax").GetInt32());
        Scene.Until(() => View(peer.Name));
        // A resting index sent from the other side shows on its view.
        peer.Send(new { type = "relax", relax = 2 });
        Scene.Until(() => View(peer.Name).RelaxIndex == 2);
        // Moving forward ends the rest: the local index drops to 0 and the change is sent.
        Input.SetAxis("Vertical", 1f);
        Scene.Until(() => peer.Player("N" + name)?.GetProperty("relax").GetInt32() == 0);
        Assert.Equal(0, me.RelaxIndex);
    }

    [Fact]
    public void TheRightMouseButtonTurnsTheCameraAndTheNextEntryRestoresItsPose()
    {
        Scene.Load();
        Scene.EnterWorld();
        Transform camera = CameraController.Instance.transform;
        Vector3 before = camera.forward;
        // Holding the right mouse button (index 1) with Mouse X at 1 turns the camera; the extra
        // half second after release lets it settle before its direction is recorded.
        Input.SetMouseButton(1, true);
        Input.SetAxis("Mouse X", 1f);
        EngineLoop.Run(0.3f);
        Input.SetMouseButton(1, false);
        EngineLoop.Run(0.5f);
        Vector3 turned = camera.forward;
        Assert.True(Vector3.Distance(before, turned) > 0.3f);

        // The saved session signs the same account in; entering again must restore the recorded
        // direction within 0.01.
        Scene.Load(keepSession: true);
        Scene.Until(() => Scene.Active("enterGameButton"));
        Scene.Click("enterGameButton");
        Scene.Until(() => UIGame.Instance && !UILoading.Instance.gameObject.activeSelf, 20f);
        Assert.True(Vector3.Distance(turned, CameraController.Instance.transform.forward) < 0.01f);
    }

    [Fact]
    public void TheCurvedViewButtonTogglesTheCurveGlobals()
    {
        Scene.Load();
        Scene.EnterWorld();
        int offset = Shader.PropertyToID("_CurveForwardOffset"), power = Shader.PropertyToID("_CurveForwardPower");
        // One engine frame runs between each click and the reads of the global floats.
        Scene.Click("btnToggleCurvedView");
        EngineLoop.Frame();
        Assert.True(CameraController.Instance.IsCurvedView);
        // Curved view sets offset 8 and power 18; flat view sets both to 0.
        Assert.Equal((8f, 18f), (Shader.GetGlobalFloat(offset), Shader.GetGlobalFloat(power)));
        Scene.Click("btnToggleCurvedView");
        EngineLoop.Frame();
        Assert.False(CameraController.Instance.IsCurvedView);
        Assert.Equal((0f, 0f), (Shader.GetGlobalFloat(offset), Shader.GetGlobalFloat(power)));
    }

    [Fact]
    public void PauseDropsTheConnectionAndResumeBringsThePlayerBack()
    {
        string token = OtherAccountToken();
        string name = Scene.EnterWorld();
        using var peer = new Peer(token);
        Scene.Until(() => peer.Player("N" + name) != null);
        // Pausing closes the connection at once, as read straight after; the local view then goes
        // and the peer's list drops the player.
        EngineLoop.SendApplicationPause(true);
        Assert.False(GameManager.Instance.IsConnected);
        Scene.Until(() => !View("N" + name) && peer.Player("N" + name) == null);
        EngineLoop.SendApplicationPause(false);
        // Resuming reconnects on its own and the player joins again, with a main camera present.
        Scene.Until(() => GameManager.Instance.IsLocalPlayerReady && peer.Player("N" + name) != null);
        Assert.True(Camera.main);
    }

    [Fact]
    public void InGameLogOutEndsTheSessionAndShowsTheLoginPanel()
    {
        Scene.Load();
        Scene.EnterWorld();
        string token = GameEntry.Instance.AccessToken;
        Scene.Click("btnLogout");
        Scene.Until(() => Scene.Active("loginPanel/loginButton") && Scene.Text("login/statusText") == "");
        Assert.False(UIGame.Instance);
        Assert.False(GameManager.Instance);
        Assert.False(System.IO.File.Exists(Scene.SessionFile));
        Assert.Equal(HttpStatusCode.Unauthorized, Me(token));
    }

    [Fact]
    public void OlderSnapshotsAreDroppedAndANewConnectionStartsTheOrderAfresh()
    {
        // The server never sends out of order, so the older snapshot is handed in directly.
        string token = OtherAccountToken();
        string name = Scene.EnterWorld();
        // The local player's object is named "Player_" followed by its id, which the hand-built
        // snapshots reuse so the local player stays in them.
        string local = View("N" + name).name.Substring("Player_".Length);
        // A sequence near the top of the range, listing an extra player, is applied and adds its
        // view.
        Snapshot(long.MaxValue - 1, local, "{\"id\":999999,\"name\":\"Ghost\"}");
        Assert.True(View("Ghost"));
        // A lower and then an equal sequence, neither listing the extra player, are both dropped,
        // so the extra view survives the frame.
        Snapshot(long.MaxValue - 2, local);
        Snapshot(long.MaxValue - 1, local);
        EngineLoop.Frame();
        Assert.True(View("Ghost"));

        // Pause and resume open a new connection; the server's low sequences must be accepted
        // again for the peer's view to appear, which the near-maximum mark would otherwise block.
        EngineLoop.SendApplicationPause(true);
        EngineLoop.SendApplicationPause(false);
        Scene.Until(() => GameManager.Instance.IsLocalPlayerReady);
        using var peer = new Peer(token);
        Scene.Until(() => View(peer.Name));
    }

    [Fact]
    public void OnlyTheViewOfAPlayerThatLeftIsRemoved()
    {
        // Both tokens come before EnterWorld, each from its own account.
        string first = OtherAccountToken(), second = OtherAccountToken();
        string name = Scene.EnterWorld();
        using var stays = new Peer(first);
        var leaves = new Peer(second);
        Scene.Until(() => View(stays.Name) && View(leaves.Name));
        PlayerController gone = View(leaves.Name);
        leaves.Dispose();
        Scene.Until(() => !gone);
        // The extra 0.2 s gives any wrong removal time to happen before the remaining views are
        // checked.
        EngineLoop.Run(0.2f);
        Assert.True(View(stays.Name) && View("N" + name));
    }

    [Fact]
    public void AFailedReconnectIsTriedAtOnceThenAfterOneTwoAndFourSeconds()
    {
        Scene.Load();
        Scene.EnterWorld();
        // Logging the token out on the server makes every reconnect after resume fail.
        Assert.Equal(HttpStatusCode.OK, Me(GameEntry.Instance.AccessToken, "/auth/logout", HttpMethod.Post));
        EngineLoop.SendApplicationPause(true);
        EngineLoop.SendApplicationPause(false);
        float resumed = Time.unscaledTime;
        var attempts = new List<float>();
        bool was = false;
        // Counts each switch of IsConnecting from false to true as one attempt, recording its
        // time.
        Scene.Until(() =>
        {
            if (GameManager.Instance.IsConnecting && !was)
                attempts.Add(Time.unscaledTime);
            was = GameManager.Instance.IsConnecting;
            return attempts.Count == 4;
        }, 12f);
        // The first attempt starts in the frame of the resume, so its time equals the resume time
        // exactly.
        Assert.Equal(resumed, attempts[0]);
        for (int i = 1; i < 4; i++)
            Assert.InRange(attempts[i] - attempts[i - 1], Mathf.Pow(2f, i - 1), Mathf.Pow(2f, i - 1) + 1f);
        Assert.False(GameManager.Instance.IsConnected);
    }

    [Fact]
    public void MovesAreSentAtMostFifteenASecondOnceOnStoppingAndWhenTheCameraTurns()
    {
        string token = OtherAccountToken();
        string name = Scene.EnterWorld();
        using var peer = new Peer(token);
        // The last move sequence the peer holds for the local player, or -1 while the peer doesn't
        // list it.
        int Sent() => peer.Player("N" + name)?.GetProperty("moveSequence").GetInt32() ?? -1;
        Scene.Until(() => Sent() >= 0);
        // Half a second lets start-up sends settle before counting.
        EngineLoop.Run(0.5f);
        int start = Sent();
        Input.SetAxis("Vertical", 1f);
        EngineLoop.Run(1f);
        Input.SetAxis("Vertical", 0f);
        // One second of movement must send 10 to 17 moves: about fifteen, with slack for frame
        // timing.
        Assert.InRange(Sent() - start, 10, 17);
        // Waits for the stop message, which carries zero forward velocity.
        Scene.Until(() => peer.Player("N" + name)?.GetProperty("vz").GetSingle() == 0f);
        EngineLoop.Run(1f);
        int idle = Sent();
        EngineLoop.Run(0.5f);
        // Standing still sends nothing further.
        Assert.Equal(idle, Sent());
        // Turning the camera alone, without moving, makes the player send again.
        Input.SetMouseButton(1, true);
        Input.SetAxis("Mouse X", 1f);
        Scene.Until(() => Sent() > idle + 2);
    }

    /// <summary>
    /// Registers another account through the register screen and returns its token, leaving a
    /// fresh scene.
    /// </summary>
    private static string OtherAccountToken()
    {
        // EnterWorld after this registers a fresh account in the reloaded scene, so the token
        // belongs to a different player.
        Scene.Load();
        Scene.Register();
        string token = GameEntry.Instance.AccessToken;
        Scene.Load();
        return token;
    }

    /// <summary>
    /// Unlike Scene.Find, does not filter on activeInHierarchy; Unity's bool conversion makes a
    /// missing view false.
    /// </summary>
    private static PlayerController View(string playerName) => EngineLoop.SceneObjects
        .Select(o => o.GetComponent<PlayerController>())
        .FirstOrDefault(p => p && p.PlayerName == playerName);

    /// <summary>
    /// Distance from the camera to the point one unit above the player's position, the point the
    /// 7-unit checks use.
    /// </summary>
    private static float CameraDistance(PlayerController player) =>
        Vector3.Distance(CameraController.Instance.transform.position, player.transform.position + Vector3.up);

    /// <summary>
    /// Builds a snapshot message with the local player first and the optional extra player
    /// appended, and passes it to GameManager's private handler on the current instance.
    /// </summary>
    private static void Snapshot(long sequence, string localId, string extra = null)
    {
        string players = "{\"id\":" + localId + "}" + (extra == null ? "" : "," + extra);
        typeof(GameManager).GetMethod("ApplyServerMessage", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(GameManager.Instance, new object[] { $"{{\"type\":\"snapshot\",\"snapshotSequence\":{sequence},\"players\":[{players}]}}" });
    }

    /// <summary>
    /// Sends a bearer-authenticated request to the HTTP API, a GET to /auth/me unless told
    /// otherwise, and blocks for the status code.
    /// </summary>
    private static HttpStatusCode Me(string token, string path = "/auth/me", HttpMethod method = null)
    {
        using var http = new HttpClient();
        var request = new HttpRequestMessage(method ?? HttpMethod.Get, "https://api.studio.example" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return Task.Run(() => http.SendAsync(request)).Result.StatusCode;
    }

    /// <summary>
    /// A second player on its own socket; keeps the latest player list the server sent it.
    /// </summary>
    private sealed class Peer : IDisposable
    {
        /// <summary>
        /// Shared by the constructor, Send, the receive loop and Dispose.
        /// </summary>
        private readonly ClientWebSocket socket = new();
        /// <summary>
        /// Latest players array; left at its default until the first message arrives, which Player
        /// treats as no list.
        /// </summary>
        private JsonElement players;

        /// <summary>
        /// Random default name, replaced when the constructor is given one.
        /// </summary>
        public string Name { get; } = "Peer" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public Peer(string token, string name = null)
        {
            Name = name ?? Name;
            // The header is set before ConnectAsync, since it travels with the upgrade request.
            socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            Task.Run(() => socket.ConnectAsync(new Uri("wss://api.game-server.example/game"), CancellationToken.None)).Wait();
            // The join message makes the server add this player under Name.
            Send(new { type = "join", name = Name });
            // The receive loop runs on the thread pool for the socket's lifetime.
            Task.Run(ReceiveAsync);
        }

        public JsonElement? Player(string playerName)
        {
            // Locked because the receive loop replaces players from another thread; returns the
            // first entry with the name, or null.
            lock (this)
                return players.ValueKind == JsonValueKind.Array
                    ? players.EnumerateArray().Where(p => p.GetProperty("name").GetString() == playerName).Cast<JsonElement?>().FirstOrDefault()
                    : null;
        }

        /// <summary>
        /// Serializes the message to UTF-8 JSON and sends it as one complete text frame, blocking
        /// until sent.
        /// </summary>
        public void Send(object message) => Task.Run(() => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message),
            WebSocketMessageType.Text, true, CancellationToken.None)).Wait();

        private async Task ReceiveAsync()
        {
            var buffer = new byte[64 * 1024];
            var text = new StringBuilder();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                // Fragments of one message are appended until EndOfMessage, then the whole text is
                // parsed.
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (!result.EndOfMessage)
                    continue;
                JsonElement message = JsonDocument.Parse(text.ToString()).RootElement;
                text.Clear();
                // Clone copies the array out of the parsed document; the lock pairs with the one
                // in Player.
                lock (this)
                    players = message.GetProperty("players").Clone();
            }
        }

        public void Dispose()
        {
            // Closes the output side only while open, waiting up to two seconds; the server then
            // drops the player, which the tests watch for.
            if (socket.State == WebSocketState.Open)
                Task.Run(() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)).Wait(2000);
            socket.Dispose();
        }
    }
}
