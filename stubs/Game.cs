// Stand-in for the game (Valheim's assembly_valheim): not the game. Plain in-memory versions of the
// members EvdaRen calls: players, the network session and its routed RPCs, the day/night flag,
// pieces and the message HUD. The host joins players, kills them, and acts as a peer through
// ZNet.m_actingPeer; calls to another peer are printed instead of sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    private HitData m_lastHit;
    protected bool m_dead;
    public virtual string GetHoverName() => m_name;
    public bool IsDead() => m_dead;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() => m_dead = true;
    /// <summary>Host: the character takes a killing hit.</summary>
    public void Kill(HitData hit) { m_lastHit = hit; OnDeath(); }
    /// <summary>Host: the character is alive again.</summary>
    public void Respawn() => m_dead = false;
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public GameObject m_placementGhost;
    private void Awake() => s_players.Add(this);
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players;
    public static bool IsPlacementGhost(GameObject go) => m_localPlayer && m_localPlayer.m_placementGhost == go;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() => base.OnDeath();
}

public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, AshlandsLava
    }
    public HitType m_hitType;
    private Character attacker;
    public void SetAttacker(Character character) => attacker = character;
    public Character GetAttacker() => attacker;
}

public interface ISocket { string GetHostName(); }
public class ZRpc : ISocket
{
    private readonly string hostName;
    public ZRpc(string hostName) => this.hostName = hostName;
    public ISocket GetSocket() => this;
    public string GetHostName() => hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZRpc m_rpc;
    public ZNetPeer(long uid, string playerName, string hostName) { m_uid = uid; m_playerName = playerName; m_rpc = new ZRpc(hostName); }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public long m_uid = 1L, m_worldUID;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<string> m_adminList = new List<string>();
    /// <summary>Host: the peer whose game the host is acting in; null for the host's own.</summary>
    public ZNetPeer m_actingPeer;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsServer() => m_isServer;
    public static long GetUID() => instance ? instance.m_uid : 0L;
    public long GetWorldUID() => m_worldUID;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => m_actingPeer == null ? m_isServer : IsAdmin(m_actingPeer.m_rpc.GetSocket().GetHostName());
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    public ZRoutedRpc(bool server) => instance = this;
    public void Register(string name, Action<long> f) => handlers[name] = f;
    public void Register<T>(string name, Action<long, T> f) => handlers[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => handlers[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => handlers[name] = f;

    // A call to everybody or to this machine runs here at once, as from the acting peer; a call to
    // another peer is printed. Handlers run on this machine, so the acting peer is the host meanwhile.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZNet net = ZNet.instance;
        ZNetPeer acting = net?.m_actingPeer;
        long sender = acting?.m_uid ?? ZNet.GetUID();
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID())
        {
            ZNetPeer peer = net?.GetPeer(targetPeerID);
            Console.WriteLine($"[rpc to {peer?.m_playerName ?? targetPeerID.ToString()}] {methodName}: " +
                string.Join(" | ", parameters.Select(p => p?.ToString().Replace("\n", "\\n"))));
            return;
        }
        if (!handlers.TryGetValue(methodName, out Delegate handler)) return;
        if (net != null) net.m_actingPeer = null;
        try { handler.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray()); }
        catch (System.Reflection.TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        finally { if (net != null) net.m_actingPeer = acting; }
    }
}

public class ZDO
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public bool GetBool(string name, bool defaultValue = false) => values.TryGetValue(name, out object v) ? (bool)v : defaultValue;
    public void Set(string name, bool value) => values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => ZNet.instance && ZNet.instance.IsServer();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>Host: whether it is night.</summary>
    public bool m_night;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsNight() => instance && instance.m_night;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_enabled = true;
    public int m_comfort;
}

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public class ItemDrop : MonoBehaviour { public class ItemData { } }

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown, for the host.</summary>
    public readonly List<string> m_shown = new List<string>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text) { m_shown.Add(text); Console.WriteLine($"[{type} message] {text}"); }
}

public class Localization
{
    public static Localization instance = new Localization();
    public string Localize(string text) => text;
}

public static class AudioMan
{
    public static float GetSFXVolume() => 1f;
}

public class ZSFX : MonoBehaviour { public AudioClip[] m_audioClips; }
public class Incinerator : MonoBehaviour { private GameObject m_lightingAOEs; }
