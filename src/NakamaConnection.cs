using System;
using System.Threading;
using System.Threading.Tasks;
using Nakama;
using UnityEngine;

/// <summary>
/// The one connection to the Nakama server: its client, this account's session and the
/// realtime socket (matchmaker, match state). The account is the one the REST sign-in handed
/// over (<see cref="LaravelSession.NakamaCustomId"/>), else this device's id. The session is
/// kept in PlayerPrefs and refreshed before it runs out; socket events are delivered on the
/// main thread, as the Unity client does with useMainThread.
///
/// PlayerPrefs keys go through <see cref="Scoped"/>: a copy of the game started with
/// <c>-profile NAME</c> keeps its own device id and sessions, so several copies can run side by
/// side on one machine as different players.
/// </summary>
public class NakamaConnection
{
    private const string DeviceIdPref = "nakama.deviceId";
    private const string AuthTokenPref = "nakama.authToken";
    private const string RefreshTokenPref = "nakama.refreshToken";
    private const string AccountPref = "nakama.account";

    /// <summary>A session this close to its end is refreshed before use.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    private static NakamaConnection _instance;
    public static NakamaConnection Instance => _instance ??= new NakamaConnection();

    /// <summary>The realtime socket closed while it was wanted open, with the reason given.</summary>
    public static event Action<string> OnDisconnected;

    public IClient Client { get; private set; }
    public ISession Session { get; private set; }
    public ISocket Socket { get; private set; }

    public string UserId => Session?.UserId;
    public string Username => Session?.Username;

    private readonly string _scope;
    private string _clientKey;
    private Task<bool> _connecting;
    private int _socketGeneration;

    private NakamaConnection()
    {
        _scope = ProfileFromCommandLine();
    }

    /// <summary>The PlayerPrefs key for this copy of the game.</summary>
    public string Scoped(string prefKey) => string.IsNullOrEmpty(_scope) ? prefKey : _scope + "." + prefKey;

    /// <summary>This device's stable id, made once and then kept.</summary>
    public string GetOrCreateDeviceId()
    {
        string id = PlayerPrefs.GetString(Scoped(DeviceIdPref), string.Empty);
        if (string.IsNullOrEmpty(id))
        {
            id = Guid.NewGuid().ToString();
            PlayerPrefs.SetString(Scoped(DeviceIdPref), id);
            PlayerPrefs.Save();
        }
        return id;
    }

    /// <summary>Drops the session and closes the socket, so the next connect signs in afresh.</summary>
    public void ClearSession()
    {
        Session = null;
        PlayerPrefs.DeleteKey(Scoped(AuthTokenPref));
        PlayerPrefs.DeleteKey(Scoped(RefreshTokenPref));
        PlayerPrefs.DeleteKey(Scoped(AccountPref));
        PlayerPrefs.Save();
        CloseSocket();
    }

    /// <summary>
    /// Signs in (or reuses a live session) and opens the socket. False when the server could not
    /// be reached or refused the account.
    /// </summary>
    public Task<bool> ConnectAsync(OnlineConfig config)
    {
        // Two callers at once share one attempt.
        if (_connecting != null && !_connecting.IsCompleted) return _connecting;
        return _connecting = ConnectCoreAsync(config);
    }

    /// <summary>Refreshes the session if it is about to run out (or signs in again if it cannot be).</summary>
    public async Task<bool> EnsureFreshSessionAsync()
    {
        if (Client == null) return false;
        if (Session != null && !Session.HasExpired(DateTime.UtcNow + RefreshMargin)) return true;
        try
        {
            await EnsureSessionAsync();
            return Session != null;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"NakamaConnection: could not refresh the session ({e.Message}).");
            return false;
        }
    }

    private async Task<bool> ConnectCoreAsync(OnlineConfig config)
    {
        if (config == null)
        {
            Debug.LogWarning("NakamaConnection: no OnlineConfig to connect with.");
            return false;
        }

        try
        {
            EnsureClient(config);
            await EnsureSessionAsync();
            if (Session == null) return false;
            if (Socket != null && Socket.IsConnected) return true;

            CloseSocket();
            int generation = ++_socketGeneration;
            var socket = Nakama.Socket.From(Client, new MainThreadSocketAdapter(new WebSocketAdapter()));
            socket.Closed += reason => HandleSocketClosed(generation, reason);
            Socket = socket;
            await socket.ConnectAsync(Session, appearOnline: true);
            return socket.IsConnected;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"NakamaConnection: connect failed ({e.Message}).");
            CloseSocket();
            return false;
        }
    }

    private void EnsureClient(OnlineConfig config)
    {
        string key = $"{config.nakamaScheme}://{config.nakamaHost}:{config.nakamaPort}/{config.nakamaServerKey}";
        if (Client != null && key == _clientKey) return;

        // Another server: nothing from the old one carries over.
        if (Client != null) { Session = null; CloseSocket(); }
        Client = new Nakama.Client(config.nakamaScheme, config.nakamaHost, config.nakamaPort, config.nakamaServerKey);
        _clientKey = key;
    }

    // A live session if there is one; else the stored one, refreshed when needed; else a new
    // sign-in as the account the REST session names, or this device.
    private async Task EnsureSessionAsync()
    {
        string account = AccountId(out bool custom);
        if (Session == null && PlayerPrefs.GetString(Scoped(AccountPref), string.Empty) == account)
        {
            string token = PlayerPrefs.GetString(Scoped(AuthTokenPref), string.Empty);
            string refresh = PlayerPrefs.GetString(Scoped(RefreshTokenPref), string.Empty);
            if (!string.IsNullOrEmpty(token)) Session = Nakama.Session.Restore(token, refresh);
        }

        DateTime soon = DateTime.UtcNow + RefreshMargin;
        if (Session != null && !Session.HasExpired(soon)) return;

        if (Session != null && !string.IsNullOrEmpty(Session.RefreshToken) && !Session.HasRefreshExpired(DateTime.UtcNow))
        {
            try
            {
                Store(await Client.SessionRefreshAsync(Session), account);
                return;
            }
            catch (ApiResponseException e)
            {
                Debug.Log($"NakamaConnection: session refresh refused ({e.StatusCode}); signing in again.");
            }
        }

        ISession session = custom
            ? await Client.AuthenticateCustomAsync(account, null, true)
            : await Client.AuthenticateDeviceAsync(account, null, true);
        Store(session, account);
    }

    private string AccountId(out bool custom)
    {
        string customId = LaravelSession.NakamaCustomId;
        custom = !string.IsNullOrEmpty(customId);
        return custom ? customId : GetOrCreateDeviceId();
    }

    private void Store(ISession session, string account)
    {
        Session = session;
        PlayerPrefs.SetString(Scoped(AuthTokenPref), session.AuthToken ?? string.Empty);
        PlayerPrefs.SetString(Scoped(RefreshTokenPref), session.RefreshToken ?? string.Empty);
        PlayerPrefs.SetString(Scoped(AccountPref), account);
        PlayerPrefs.Save();
    }

    private void CloseSocket()
    {
        ISocket socket = Socket;
        Socket = null;
        _socketGeneration++;
        if (socket == null) return;
        _ = socket.CloseAsync().ContinueWith(t =>
        {
            if (t.IsFaulted) Debug.LogWarning($"NakamaConnection: closing the socket failed ({t.Exception?.GetBaseException().Message}).");
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    private void HandleSocketClosed(int generation, string reason)
    {
        // A socket this class closed itself (sign-out, reconnect) is not a disconnect.
        if (generation != _socketGeneration) return;
        Socket = null;
        Debug.LogWarning($"NakamaConnection: socket closed ({reason}).");
        OnDisconnected?.Invoke(reason ?? string.Empty);
    }

    private static string ProfileFromCommandLine()
    {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "-profile" && !string.IsNullOrWhiteSpace(args[i + 1]))
                return args[i + 1].Trim();
        return string.Empty;
    }

    /// <summary>
    /// Passes a socket adapter's events to the main thread, where Unity code may touch the
    /// scene; everything else goes straight through.
    /// </summary>
    private sealed class MainThreadSocketAdapter : ISocketAdapter
    {
        private readonly ISocketAdapter _inner;
        private readonly SynchronizationContext _main;

        public event Action Connected;
        public event Action<string> Closed;
        public event Action<Exception> ReceivedError;
        public event Action<ArraySegment<byte>> Received;

        public MainThreadSocketAdapter(ISocketAdapter inner)
        {
            _inner = inner;
            _main = SynchronizationContext.Current;
            _inner.Connected += () => Dispatch(() => Connected?.Invoke());
            _inner.Closed += reason => Dispatch(() => Closed?.Invoke(reason));
            _inner.ReceivedError += e => Dispatch(() => ReceivedError?.Invoke(e));
            _inner.Received += data =>
            {
                // The adapter may reuse its buffer once this returns.
                var copy = new ArraySegment<byte>(data.ToArray());
                Dispatch(() => Received?.Invoke(copy));
            };
        }

        public bool IsConnected => _inner.IsConnected;
        public bool IsConnecting => _inner.IsConnecting;
        public Task CloseAsync() => _inner.CloseAsync();
        public Task ConnectAsync(Uri uri, int timeout) => _inner.ConnectAsync(uri, timeout);
        public Task SendAsync(ArraySegment<byte> buffer, bool reliable = true, CancellationToken canceller = default) =>
            _inner.SendAsync(buffer, reliable, canceller);

        private void Dispatch(Action action)
        {
            if (_main == null || SynchronizationContext.Current == _main) action();
            else _main.Post(_ => action(), null);
        }
    }
}
