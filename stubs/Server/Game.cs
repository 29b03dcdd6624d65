// Stand-in for the studio's game server: the /game WebSocket that relays players' states as snapshots.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

#pragma warning disable CS0649 // filled by the JSON reader

class PlayerData : Pose
{
    public int id, moveSequence, jump, relax;
    public string name, appearance;
    public float vx, vy, vz;
    public bool grounded, hasSavedPose;
}

class ClientMessage : PlayerData { public string type; }

class Game(Store store)
{
    class Connection
    {
        public Account account;
        public PlayerData player;
        public readonly Channel<byte[]> outbox = Channel.CreateUnbounded<byte[]>();
    }

    readonly List<Connection> connections = new();
    int nextPlayerId;
    long snapshotSequence;

    public async Task RunAsync(WebSocket socket, Account account, CancellationToken stopping)
    {
        var c = new Connection { account = account };
        var sending = Task.Run(async () =>
        {
            try
            {
                await foreach (byte[] message in c.outbox.Reader.ReadAllAsync())
                    await socket.SendAsync(message, WebSocketMessageType.Text, true, stopping);
            }
            catch (Exception) { socket.Abort(); }
        });
        lock (store) connections.Add(c);
        try
        {
            var buffer = new byte[8192];
            var text = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(), stopping);
                if (result.MessageType == WebSocketMessageType.Close) break;
                text.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                ClientMessage message = null;
                try { message = JsonSerializer.Deserialize<ClientMessage>(text.ToArray(), Store.Json); }
                catch (JsonException) { }
                text.SetLength(0);
                if (message != null) lock (store) Handle(c, message);
            }
        }
        catch (Exception) { }
        finally
        {
            lock (store)
            {
                connections.Remove(c);
                if (c.player != null) Broadcast();
            }
            c.outbox.Writer.TryComplete();
        }
        await sending;
        if (socket.State == WebSocketState.CloseReceived)
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
            catch (Exception) { }
    }

    void Handle(Connection c, ClientMessage m)
    {
        PlayerData p = c.player;
        if (m.type == "join" && p == null)
        {
            Pose saved = c.account.pose;
            p = c.player = new PlayerData
            {
                id = ++nextPlayerId,
                name = string.IsNullOrWhiteSpace(m.name) ? c.account.nickname : m.name.Trim(),
                appearance = c.account.appearance,
                grounded = true,
                hasSavedPose = saved != null
            };
            saved?.CopyTo(p, true);
            Send(c, new { type = "welcome", playerId = p.id, snapshotSequence = 0L, players = Players() });
        }
        else if (p == null) return;
        else if (m.type == "move")
        {
            (p.x, p.y, p.z, p.vx, p.vy, p.vz) = (m.x, m.y, m.z, m.vx, m.vy, m.vz);
            (p.grounded, p.jump, p.moveSequence) = (m.grounded, m.jump, m.moveSequence);
            SavePose(c, m);
        }
        else if (m.type == "pose") SavePose(c, m);
        else if (m.type == "appearance") p.appearance = m.appearance;
        else if (m.type == "relax") p.relax = m.relax;
        else return;
        Broadcast();
    }

    void SavePose(Connection c, ClientMessage m)
    {
        m.CopyTo(c.player, false);
        c.player.hasSavedPose = true;
        c.account.pose ??= new Pose();
        c.player.CopyTo(c.account.pose, true);
        store.Save();
    }

    PlayerData[] Players() => connections.Select(c => c.player).Where(p => p != null).OrderBy(p => p.id).ToArray();

    void Send(Connection c, object message) => c.outbox.Writer.TryWrite(JsonSerializer.SerializeToUtf8Bytes(message, Store.Json));

    void Broadcast()
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { type = "snapshot", snapshotSequence = ++snapshotSequence, players = Players() }, Store.Json);
        foreach (var c in connections)
            if (c.player != null) c.outbox.Writer.TryWrite(bytes);
    }
}
