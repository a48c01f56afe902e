using Mirror;
using UnityEngine;

/// <summary>
/// Carries the owner's one-shot animation changes (triggers and hard state cross-fades) to the
/// other copies of the runner. The owner plays each change on its own Animator at once and sends
/// it through the server, which relays it to every other client. Offline it only plays locally.
/// </summary>
[DisallowMultipleComponent]
public class PlayerAnimationSync : NetworkBehaviour
{
    [Tooltip("The runner's Animator; the one on this object when left empty.")]
    [SerializeField] private Animator animator;

    private Animator Anim => animator != null ? animator : (animator = GetComponent<Animator>());

    private static bool Online => NetworkClient.active || NetworkServer.active;

    public void CrossFadeState(int stateHash, float blend)
    {
        PlayCrossFade(stateHash, blend);
        if (!Online || !isOwned) return;
        if (isServer) RpcCrossFade(stateHash, blend);
        else CmdCrossFade(stateHash, blend);
    }

    public void SetTrigger(int hash)
    {
        if (Anim != null) Anim.SetTrigger(hash);
        if (!Online || !isOwned) return;
        if (isServer) RpcTrigger(hash, true);
        else CmdTrigger(hash, true);
    }

    public void ResetTrigger(int hash)
    {
        if (Anim != null) Anim.ResetTrigger(hash);
        if (!Online || !isOwned) return;
        if (isServer) RpcTrigger(hash, false);
        else CmdTrigger(hash, false);
    }

    private void PlayCrossFade(int stateHash, float blend)
    {
        if (Anim != null) Anim.CrossFadeInFixedTime(stateHash, blend, 0, 0f);
    }

    [Command]
    private void CmdCrossFade(int stateHash, float blend)
    {
        RpcCrossFade(stateHash, blend);
    }

    [Command]
    private void CmdTrigger(int hash, bool set)
    {
        RpcTrigger(hash, set);
    }

    [ClientRpc(includeOwner = false)]
    private void RpcCrossFade(int stateHash, float blend)
    {
        if (isOwned) return;
        PlayCrossFade(stateHash, blend);
    }

    [ClientRpc(includeOwner = false)]
    private void RpcTrigger(int hash, bool set)
    {
        if (isOwned || Anim == null) return;
        if (set) Anim.SetTrigger(hash);
        else Anim.ResetTrigger(hash);
    }
}
