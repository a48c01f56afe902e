// Stand-in for Mirror.NetworkAuthenticator: the server/client halves of a connection's handshake. ServerAccept and
// ClientAccept hand the connection on to the NetworkManager; the rejects disconnect it.
using UnityEngine;
using UnityEngine.Events;

namespace Mirror
{
    public abstract partial class NetworkAuthenticator : MonoBehaviour
    {
        public readonly UnityEvent<NetworkConnectionToClient> OnServerAuthenticated = new UnityEvent<NetworkConnectionToClient>();
        public readonly UnityEvent OnClientAuthenticated = new UnityEvent();

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnServerAuthenticate(NetworkConnectionToClient conn) { }
        protected void ServerAccept(NetworkConnectionToClient conn) => OnServerAuthenticated.Invoke(conn);
        protected void ServerReject(NetworkConnectionToClient conn) => conn.Disconnect();

        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnClientAuthenticate() { }
        protected void ClientAccept() => OnClientAuthenticated.Invoke();
        protected void ClientReject()
        {
            // With no client connection this stub returns without doing anything, whereas Mirror
            // sets isAuthenticated on NetworkClient.connection directly and so throws when it is
            // null.
            if (NetworkClient.connection == null) return;
            NetworkClient.connection.isAuthenticated = false;
            NetworkClient.connection.Disconnect();
        }
    }
}
