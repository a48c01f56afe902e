using Mirror;
using UnityEngine;

// static relay for local-player start/stop, so code with no direct ref to the
// local NetworkBehaviour can react to them.
public class PlayerNetworkEvents : NetworkBehaviour
{
    public static event System.Action LocalPlayerStarted;
    public static event System.Action LocalPlayerStopped;

    public override void OnStartLocalPlayer()
    {
        // These events are static, so subscribers must unsubscribe or they stay referenced after
        // they are destroyed.
        LocalPlayerStarted?.Invoke();
    }

    public override void OnStopLocalPlayer()
    {
        LocalPlayerStopped?.Invoke();
    }
}
