// Stand-in for Nakama's realtime socket (/ws?token=…, JSON envelopes with "cid"): one session per
// connection, requests answered by cid, errors as {"error":{code,message}}, events pushed to the
// session. The matchmaker and the match handler are the other parts of this partial class.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Backend;

public sealed class SocketSession
{
    public string Id;
    public NakamaUser User;
    public WebSocket Socket;
    public readonly Channel<string> Outbox = Channel.CreateUnbounded<string>();
}

public partial class Realtime
{
    readonly BackendState _s;
    readonly ConcurrentDictionary<string, SocketSession> _sessions = new();

    public Realtime(BackendState state) => _s = state;

    public BackendSettings Settings => _s.Settings;

    /// <summary>The name others see: the linked account's username, else the Nakama one.</summary>
    public string NameOf(NakamaUser u) => _s.ByNakamaId(u.Id)?.Username ?? u.Username;

    public void Map(IEndpointRouteBuilder r)
    {
        r.Map("/ws", async (HttpContext http) =>
        {
            JsonObject claims;
            NakamaUser user;
            lock (_s.Sync)
            {
                claims = NakamaApi.Verify(_s, http.Request.Query["token"]);
                user = claims == null ? null : _s.NakamaUsers.GetValueOrDefault((string)claims["uid"]);
            }
            if (user == null || !http.WebSockets.IsWebSocketRequest)
            {
                http.Response.StatusCode = user == null ? 401 : 400;
                return;
            }
            var session = new SocketSession { Id = Guid.NewGuid().ToString(), User = user, Socket = await http.WebSockets.AcceptWebSocketAsync() };
            _sessions[session.Id] = session;
            Task writer = WriteLoop(session);
            // Ends with the connection or when the server stops (a stopping server waits for open sockets).
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted,
                http.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
            try { await ReadLoop(session, stop.Token); }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException) { }
            finally
            {
                _sessions.TryRemove(session.Id, out _);
                lock (_s.Sync) Disconnected(session);
                session.Outbox.Writer.TryComplete();
                await writer;
            }
        });
    }

    async Task ReadLoop(SocketSession session, CancellationToken stop)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        while (session.Socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult part = await session.Socket.ReceiveAsync(buffer, stop);
            if (part.MessageType == WebSocketMessageType.Close)
            {
                await session.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return;
            }
            // Frames are appended with no size cap, whereas a Nakama server closes a socket whose
            // message goes over its configured maximum size.
            message.Write(buffer, 0, part.Count);
            if (!part.EndOfMessage) continue;
            string text = Encoding.UTF8.GetString(message.ToArray());
            message.SetLength(0);
            lock (_s.Sync) Dispatch(session, text);
        }
    }

    /// <summary>
    /// Only queued envelopes go out. No keepalive pings are sent, whereas a Nakama server pings
    /// each socket on a set period and drops one that stops answering.
    /// </summary>
    static async Task WriteLoop(SocketSession session)
    {
        await foreach (string text in session.Outbox.Reader.ReadAllAsync())
        {
            if (session.Socket.State != WebSocketState.Open) continue;
            try { await session.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (WebSocketException) { }
        }
    }

    void Send(SocketSession session, object envelope) =>
        session?.Outbox.Writer.TryWrite(JsonSerializer.Serialize(envelope, Api.Json));

    SocketSession SessionOf(string sessionId) => sessionId != null ? _sessions.GetValueOrDefault(sessionId) : null;

    static object Presence(SocketSession x, string username) =>
        new { user_id = x.User.Id, session_id = x.Id, username, persistence = false };

    /// <summary>Work that must follow the reply to the current request (e.g. the roster after match_join).</summary>
    readonly List<Action> _afterReply = new();

    void Dispatch(SocketSession session, string text)
    {
        JsonObject envelope;
        try { envelope = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { envelope = null; }
        string cid = (string)envelope?["cid"];
        try
        {
            var (kind, body) = envelope?.FirstOrDefault(p => p.Key != "cid") ?? default;
            JsonObject message = body as JsonObject ?? new JsonObject();
            // Only the matchmaker and match kinds are handled. Other kinds a Nakama server accepts
            // over the socket, such as rpc or channel_join, get the "Unrecognized message." error
            // here.
            object reply = kind switch
            {
                "matchmaker_add" => new { cid, matchmaker_ticket = new { ticket = AddTicket(session, message) } },
                "matchmaker_remove" => RemoveTicket(session, (string)message["ticket"]) ? new { cid } : null,
                "match_join" => new { cid, match = JoinMatch(session, (string)message["match_id"]) },
                "match_leave" => LeaveMatch(session, (string)message["match_id"]) ? new { cid } : null,
                // The authoritative match reads nothing from clients.
                "match_data_send" => null,
                _ => throw new NakamaError(0, 0, "Unrecognized message."),
            };
            if (reply != null && cid != null) Send(session, reply);
            foreach (Action after in _afterReply) after();
        }
        catch (NakamaError e)
        {
            Send(session, new { cid, error = new { code = e.Code, message = e.Message } });
        }
        finally
        {
            _afterReply.Clear();
        }
    }
}
