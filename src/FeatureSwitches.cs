/*
 * Two admin switches, one for events and one for death tracking, are held as config entries and
 * drawn in the configuration manager with a toggle and a two-click clear button. A confirmed click
 * sends a routed RPC to the server, which checks that the sender is the host or an admin and asks
 * the event manager or the death tracker to clear. On success it broadcasts a cleared notice to
 * every peer, and it always sends a result message back to the requester. Registered hammer pieces
 * are enabled or disabled from the switches, and any change to a switch re-applies this.
 * RegisterAdminRpcs dereferences ZRoutedRpc.instance, so it needs that instance to exist.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace EvdaRen
{
    internal static class FeatureSwitches
    {
        private const string ClearRpc = "Peldevik_AdminClear";
        private const string ClearedRpc = "Peldevik_AdminCleared";
        private const string ResultRpc = "Peldevik_AdminClearResult";
        private static ConfigEntry<bool> events, deaths;
        /// <summary>
        /// These are unscaled-time deadlines for the confirm step; any time already past means the
        /// button is not armed.
        /// </summary>
        private static float confirmEventsUntil, confirmDeathsUntil;
        /// <summary>
        /// Pieces are never removed from this map, and Refresh skips any that compare as null.
        /// </summary>
        private static readonly Dictionary<Piece, string> pieces = new Dictionary<Piece, string>();
        /// <summary>
        /// Until Initialize binds the entries, both features report as enabled.
        /// </summary>
        internal static bool EventEnabled => events == null || events.Value;
        internal static bool DeathEnabled => deaths == null || deaths.Value;

        internal static void Initialize(ConfigFile config)
        {
            var eventAttributes = new ConfigurationManagerAttributes
            {
                IsAdminOnly = true,
                CustomDrawer = DrawEvents
            };
            var deathAttributes = new ConfigurationManagerAttributes
            {
                IsAdminOnly = true,
                CustomDrawer = DrawDeaths
            };
            events = config.Bind("General", "EventManagerEnabled", true,
                new ConfigDescription("Enable Event Manager and its hammer pieces. Disabling cancels the current race, but preserves saved event history. Synced from the server.", null, eventAttributes));
            deaths = config.Bind("General", "DeathNoteEnabled", true,
                new ConfigDescription("Enable world death totals, announcements, sounds and the Death Note hammer piece. Saved totals are preserved when disabled. Race-only death counts remain part of Event Manager. Synced from the server.", null, deathAttributes));
            events.SettingChanged += (sender, args) => Refresh();
            deaths.SettingChanged += (sender, args) => Refresh();
        }

        /// <summary>
        /// Kind 0 means events and kind 1 means death names; the same number is carried by both the
        /// clear request and the cleared broadcast.
        /// </summary>
        private static void DrawEvents(ConfigEntryBase entry) { DrawFeature(events, "Delete Events", 0, ref confirmEventsUntil); }
        private static void DrawDeaths(ConfigEntryBase entry) { DrawFeature(deaths, "Clear Death Names", 1, ref confirmDeathsUntil); }

        private static void DrawFeature(ConfigEntry<bool> entry, string label, int kind, ref float until)
        {
            GUILayout.BeginHorizontal();
            bool enabled = GUI.enabled;
            // Controls are greyed out unless the local player is admin or host, and the previous
            // GUI.enabled is restored at the end so later rows are unaffected.
            GUI.enabled = enabled && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
            bool value = GUILayout.Toggle(entry.Value, entry.Value ? "On" : "Off");
            if (value != entry.Value) entry.Value = value;
            bool confirming = Time.unscaledTime < until;
            if (GUILayout.Button(confirming ? "Confirm " + label : label))
            {
                // The first click arms a 5-second window, and a click inside it sends the request.
                // Example: a click at t=10 sets until to 15; a click at 13 confirms, while a click
                // at 16 only arms the window again.
                if (!confirming) until = Time.unscaledTime + 5f;
                else
                {
                    until = 0f;
                    // On the host the request goes to its own UID, and on a client it goes to the
                    // server peer. If there is no peer the target is 0 and nothing is sent.
                    var server = ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0;
                    if (server != 0 && ZRoutedRpc.instance != null)
                        ZRoutedRpc.instance.InvokeRoutedRPC(server, ClearRpc, kind);
                }
            }
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }

        internal static void RegisterAdminRpcs()
        {
            ZRoutedRpc.instance.Register<int>(ClearRpc, ServerClear);
            ZRoutedRpc.instance.Register<int>(ClearedRpc, ReceiveCleared);
            ZRoutedRpc.instance.Register<string>(ResultRpc, ReceiveResult);
        }

        private static bool FromServer(long sender)
        {
            // A message counts as from the server only when the sender is the local UID on the
            // server, or the server peer's UID on a client, so cleared and result messages sent by
            // other peers are ignored.
            return ZNet.instance != null &&
                   (ZNet.instance.IsServer() ? sender == ZNet.GetUID()
                       : ZNet.instance.GetServerPeer()?.m_uid == sender);
        }

        private static void ServerClear(long sender, int kind)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || (kind != 0 && kind != 1)) return;
            // A request from the host itself skips the admin check; any other sender must be a
            // connected peer whose host name passes IsAdmin.
            if (sender != ZNet.GetUID())
            {
                var peer = ZNet.instance.GetPeer(sender);
                if (peer == null || peer.m_rpc == null || !ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName())) return;
            }
            // A missing manager or tracker instance counts as not cleared.
            bool cleared = kind == 0 ? PeldevikTriathlonManager.Instance?.ClearEventsForAdmin() == true
                : DeathTracker.Instance?.ClearTotalsForAdmin() == true;
            // The broadcast to all peers (target 0) happens only on success, so clients drop local
            // effects only after the server has cleared.
            if (cleared) ZRoutedRpc.instance.InvokeRoutedRPC(0L, ClearedRpc, kind);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc,
                cleared ? (kind == 0 ? "Events and history cleared." : "Death names and totals cleared.")
                        : "Could not clear saved data. Check the server log.");
        }

        private static void ReceiveCleared(long sender, int kind)
        {
            if (!FromServer(sender)) return;
            if (kind == 0)
            {
                // Each client turns off the event board preview before refreshing its view of the
                // cleared events.
                PeldevikTriathlonManager.PreviewEventBoard.Value = false;
                PeldevikTriathlonManager.Instance?.RefreshClearedEvents();
            }
            else if (kind == 1) DeathTracker.Instance?.ClearLocalEffects();
        }

        private static void ReceiveResult(long sender, string message)
        {
            if (FromServer(sender) && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
        }

        internal static void BackupBeforeReset(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new System.InvalidOperationException("World data is not ready.");
            // The copy's name holds a UTC timestamp to seven fractional digits, and overwrite is
            // false, so an existing file of that name throws instead of being replaced; with no
            // source file nothing is copied.
            if (File.Exists(path))
                File.Copy(path, path + ".before-reset-" + System.DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff") + ".bak", false);
        }

        internal static bool PieceEnabled(string name)
        {
            // Only this one piece name follows the death switch, and every other name follows the
            // event switch.
            return name == "M_EM_Death_Scoreboard" ? DeathEnabled : EventEnabled;
        }

        internal static void RegisterPiece(Piece piece, string name)
        {
            // Registering the same piece again replaces its stored name.
            pieces[piece] = name;
            piece.m_enabled = PieceEnabled(name);
        }

        internal static void Refresh()
        {
            foreach (var item in pieces)
                if (item.Key != null) item.Key.m_enabled = PieceEnabled(item.Value);
            PeldevikTriathlonManager.Instance?.RefreshFeatureState();
            DeathTracker.Instance?.RefreshFeatureState();
        }
    }
}
