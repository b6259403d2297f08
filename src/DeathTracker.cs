/*
 * Counts player deaths for each world and shows them to every peer. A Harmony patch on
 * Player.OnDeath catches the local player's death, and Report sends it as JSON over a routed RPC
 * to the server. ReceiveDeath on the server drops duplicates, bumps that player's total, saves it
 * to a per-world file and broadcasts both the totals and an announcement. Clients ask for the
 * totals when a session starts and keep asking until a snapshot arrives. Each peer then pages its
 * registered scoreboards, queues on-screen notices and plays a delayed sound, and a coroutine
 * resets all of this whenever the routed RPC instance changes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using UnityEngine;

namespace EvdaRen
{
    public class DeathTracker : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared only by the instance that owns it, so static callers such as
        /// the config handlers and the death patch must null-check it.
        /// </summary>
        internal static DeathTracker Instance;

        /// <summary>
        /// Turns the volume percent into a gain factor: 250 is clamped to the 0..300 range and
        /// divided by 100, giving 2.5. Before Initialize has bound the entry, the gain is 1.
        /// </summary>
        internal static float DeathGain =>
            SoundVolume == null ? 1f : Mathf.Clamp(SoundVolume.Value, 0f, 300f) / 100f;
        private static ConfigEntry<bool> PreviewBoard;
        internal static ConfigEntry<bool> ShowRaceDeaths;
        private static ConfigEntry<bool> Announcements;
        private static ConfigEntry<bool> AnnouncementSound;
        private static ConfigEntry<float> SoundVolume;
        private static ConfigEntry<float> SoundDelay;
        private static ConfigEntry<int> SoundRepeats;
        /// <summary>
        /// These routed RPC names must match on the server and every client, or reports, state and
        /// announcements are silently not delivered.
        /// </summary>
        private const string ReportRpc = "PeldevikDeaths_Report";
        private const string StateRpc = "PeldevikDeaths_State";
        private const string RequestRpc = "PeldevikDeaths_Request";
        private const string AnnouncementRpc = "PeldevikDeaths_Announce";
        /// <summary>
        /// Bumped by ClearLocalEffects; each pending sound coroutine captures the value and gives
        /// up if it has changed by the time its delay ends.
        /// </summary>
        private int effectGeneration;
        /// <summary>
        /// Maps a player ID to the unscaled time until which that player's row glows; while any
        /// entry remains, the ten-second page rotation is paused.
        /// </summary>
        private readonly Dictionary<long, float> firstDeathGlow = new Dictionary<long, float>();
        /// <summary>
        /// Kept so that sounds still playing can be destroyed when the session changes, the feature
        /// is turned off or effects are cleared.
        /// </summary>
        private readonly List<GameObject> activeDeathSounds = new List<GameObject>();
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on; null while there is no network,
        /// and a mismatch with the current instance marks a new session.
        /// </summary>
        private ZRoutedRpc registeredRpc;
        private static AudioClip deathClip;
        /// <summary>
        /// Must run before any instance method, because RefreshBoards, OnGUI and the sound
        /// coroutine read these entries without null checks.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            PreviewBoard = config.Bind("Deaths", "PreviewDeathBoard", false, "Local visual preview: display 30 sample players without changing saved death totals. Turn off to display real players.");
            PreviewBoard.SettingChanged += (sender, args) => Instance?.RefreshBoards();
            ShowRaceDeaths = config.Bind("Deaths", "ShowRaceDeaths", true, new ConfigDescription("Show race deaths on the right side of the event scoreboard.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ShowRaceDeaths.SettingChanged += (sender, args) => PeldevikTriathlonManager.Instance?.RefreshDeathColumns();
            Announcements = config.Bind("Deaths", "DeathAnnouncements", true, new ConfigDescription("Announce player deaths and totals at the top of every player's screen.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            AnnouncementSound = config.Bind("Deaths", "DeathSound", true, new ConfigDescription("Play Death Note once per death, including race deaths.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SoundVolume = config.Bind("Deaths", "DeathSoundVolumePercent", 250f, new ConfigDescription("Death announcement gain, independent of the horn. 100 = original, 300 = triple gain; high gain may distort.", new AcceptableValueRange<float>(0f, 300f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SoundDelay = config.Bind("Deaths", "DeathSoundDelaySeconds", 2f, new ConfigDescription("Delay after receiving a death before its sound plays.", new AcceptableValueRange<float>(0f, 15f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            SoundRepeats = config.Bind("Deaths", "DeathSoundRepeats", 1, new ConfigDescription("Number of full plays of the death clip. Two plays are about 8 seconds with the current clip.", new AcceptableValueRange<int>(1, 5), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Tries the top-level asset path first, then the nested one; if neither exists the clip
        /// stays null and PlayDeathSoundAfterDelay skips playback.
        /// </summary>
        internal static void Load(AssetBundle bundle)
        {
            deathClip = bundle.LoadAsset<AudioClip>("assets/death_note.ogg")
                     ?? bundle.LoadAsset<AudioClip>("assets/imperium events/horn/materials/death_note.ogg");
        }

        /// <summary>
        /// Client-to-server payload; EventId is a GUID in "N" format (32 hex characters), which
        /// ReceiveDeath checks and uses for deduplication.
        /// </summary>
        [DataContract]
        private class DeathReport
        {
            [DataMember] public string EventId;
            [DataMember] public long PlayerId;
            [DataMember] public string PlayerName;
            [DataMember] public string Killer;
            [DataMember] public string Cause;
        }

        /// <summary>
        /// Server-to-everyone payload; FirstDeath is true only when the player's count went from 0
        /// to 1.
        /// </summary>
        [DataContract]
        private class DeathAnnouncement
        {
            [DataMember] public long PlayerId;
            [DataMember] public bool FirstDeath;
            [DataMember] public string PlayerName;
            [DataMember] public string Killer;
            [DataMember] public string Cause;
            [DataMember] public int Deaths;
        }

        /// <summary>
        /// Both the persisted file contents and the StateRpc payload.
        /// </summary>
        [DataContract]
        private class DeathTotals
        {
            [DataMember] public List<DeathEntry> Players = new List<DeathEntry>();
        }

        [DataContract]
        private class DeathEntry
        {
            [DataMember] public long PlayerId;
            [DataMember] public string PlayerName;
            [DataMember] public int Deaths;
        }

        private readonly List<DeathScoreboard> boards = new List<DeathScoreboard>();
        /// <summary>
        /// Deduplication keys of the form "sender:eventId"; once 4096 are held the whole set is
        /// cleared instead of trimmed.
        /// </summary>
        private readonly HashSet<string> received = new HashSet<string>();
        private DeathTotals totals = new DeathTotals();
        /// <summary>
        /// filePath is set only on the server by LoadTotals. snapshot holds the last totals JSON,
        /// and while it is null a client re-requests state every second.
        /// </summary>
        private string filePath, snapshot;
        /// <summary>
        /// False after an existing save file failed to parse, so SaveTotals never overwrites it; a
        /// successful admin clear sets it back to true.
        /// </summary>
        private bool canSave;
        private float pageStarted;
        /// <summary>
        /// Grows without bound; RefreshBoards reduces it modulo the page count.
        /// </summary>
        private int page;

        private void Awake()
        {
            Instance = this;
            StartCoroutine(NetworkSession());
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Polls once per real-time second. With no network it forgets the registration. When a new
        /// routed RPC instance appears, it wipes session state, registers the four handlers, and
        /// then either loads totals (server) or requests them (client).
        /// </summary>
        private IEnumerator NetworkSession()
        {
            while (true)
            {
                if (ZRoutedRpc.instance == null || ZNet.instance == null)
                {
                    registeredRpc = null;
                    yield return new WaitForSecondsRealtime(1f);
                    continue;
                }

                if (registeredRpc != ZRoutedRpc.instance)
                {
                    // Wipe everything from the previous session so that dedupe keys, glows, sounds
                    // and notices never carry over into a new connection.
                    received.Clear();
                    firstDeathGlow.Clear();
                    foreach (GameObject sound in activeDeathSounds)
                        if (sound != null) UnityEngine.Object.Destroy(sound);
                    activeDeathSounds.Clear();
                    notices.Clear();
                    currentNotice = null;
                    snapshot = null;
                    page = 0;
                    pageStarted = Time.unscaledTime;
                    totals = new DeathTotals();
                    ZRoutedRpc.instance.Register<string>(ReportRpc, ReceiveDeath);
                    ZRoutedRpc.instance.Register<string>(StateRpc, ReceiveState);
                    ZRoutedRpc.instance.Register(RequestRpc, SendRequestedState);
                    ZRoutedRpc.instance.Register<string>(AnnouncementRpc, ReceiveAnnouncement);
                    registeredRpc = ZRoutedRpc.instance;
                    if (ZNet.instance.IsServer()) LoadTotals();
                    else RequestState();
                }
                else if (!ZNet.instance.IsServer() && snapshot == null) RequestState();

                // Rotates to the next page every 10 seconds, but never while a first-death glow is
                // holding the page on that player.
                if (firstDeathGlow.Count == 0 && Time.unscaledTime - pageStarted >= 10f)
                {
                    page++;
                    pageStarted = Time.unscaledTime;
                    RefreshBoards();
                }

                yield return new WaitForSecondsRealtime(1f);
            }
        }

        /// <summary>
        /// Null or whitespace becomes "Unknown". Angle brackets, CR, LF and the unit separator are
        /// removed or spaced, the result is trimmed and cut to 48 characters, so "
        /// &lt;b&gt;Hi&lt;/b&gt;\n" becomes "bHi/b".
        /// </summary>
        internal static string Clean(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unknown";
            string text = value.Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ").Replace("\u001f", " ").Trim();
            return text.Length > 48 ? text.Substring(0, 48) : text;
        }

        /// <summary>
        /// Runs on the dying client only for the local player and only once this session's handlers
        /// are registered. Killer is left empty for self-inflicted or unattributed deaths, and the
        /// cause is the hit type name or "Undefined".
        /// </summary>
        internal void Report(Player player, HitData hit)
        {
            if (!FeatureSwitches.DeathEnabled && !FeatureSwitches.EventEnabled) return;
            if (player != Player.m_localPlayer || ZNet.instance == null || ZRoutedRpc.instance == null ||
                registeredRpc == null || registeredRpc != ZRoutedRpc.instance) return;
            Character attacker = hit?.GetAttacker();
            DeathReport report = new DeathReport
            {
                EventId = Guid.NewGuid().ToString("N"),
                PlayerId = player.GetPlayerID(),
                PlayerName = Clean(player.GetPlayerName()),
                Killer = attacker != null && attacker != player ? Clean(attacker.GetHoverName()) : "",
                Cause = hit != null ? hit.m_hitType.ToString() : "Undefined"
            };
            // A host sends to its own UID and a client to the server peer; a result of 0 means no
            // server is known and nothing is sent.
            long server = ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
            if (server != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(server, ReportRpc, Serialize(report));
        }

        /// <summary>
        /// Server-side intake. Rejects payloads over 4096 characters and IDs other than 32
        /// characters. A remote report's name is replaced by the peer's own name; a host's own
        /// report must match the local player ID.
        /// </summary>
        private void ReceiveDeath(long sender, string json)
        {
            if (!FeatureSwitches.DeathEnabled && !FeatureSwitches.EventEnabled) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || string.IsNullOrEmpty(json) || json.Length > 4096) return;
            DeathReport report;
            try { report = Deserialize<DeathReport>(json); } catch { return; }
            if (report == null || report.PlayerId == 0L || string.IsNullOrEmpty(report.EventId) || report.EventId.Length != 32) return;
            if (sender != ZNet.GetUID())
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || string.IsNullOrWhiteSpace(peer.m_playerName)) return;
                report.PlayerName = Clean(peer.m_playerName);
            }
            else if (Player.m_localPlayer == null || Player.m_localPlayer.GetPlayerID() != report.PlayerId) return;
            // The sender is part of the key, so the same EventId from two different peers counts
            // twice, while a resent event from one peer counts once.
            string dedupeKey = sender + ":" + report.EventId;
            if (received.Contains(dedupeKey)) return;
            if (received.Count >= 4096) received.Clear();
            received.Add(dedupeKey);
            string playerName = Clean(report.PlayerName);
            // Race deaths are recorded even when only the event switch is on; totals are updated
            // only when the death switch is on.
            PeldevikTriathlonManager.Instance?.RecordRaceDeath(playerName);
            if (!FeatureSwitches.DeathEnabled) return;

            DeathEntry entry = totals.Players.FirstOrDefault(x => x.PlayerId == report.PlayerId);
            if (entry == null)
            {
                entry = new DeathEntry { PlayerId = report.PlayerId, PlayerName = playerName };
                totals.Players.Add(entry);
            }
            // Checked before the increment, so this is true exactly on the transition from 0 to 1.
            bool first = entry.Deaths == 0;
            entry.PlayerName = playerName;
            entry.Deaths++;
            SaveTotals();
            // Totals go out before the announcement; the announcement handler ranks by the
            // receiver's current totals when it moves the page.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, StateRpc, Serialize(totals));
            DeathAnnouncement announcement = new DeathAnnouncement { PlayerName = playerName, Killer = CleanOptional(report.Killer), Cause = report.Cause, Deaths = entry.Deaths, PlayerId = entry.PlayerId, FirstDeath = first };
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, AnnouncementRpc, Serialize(announcement));
        }

        /// <summary>
        /// Keeps an empty killer empty instead of turning it into "Unknown", so CauseText falls
        /// back to the cause switch.
        /// </summary>
        private static string CleanOptional(string value) => string.IsNullOrWhiteSpace(value) ? "" : Clean(value);

        /// <summary>
        /// A host accepts only its own UID and a client accepts only the server peer's UID; every
        /// other sender is treated as not coming from the server.
        /// </summary>
        internal static bool FromServer(long sender) => ZNet.instance != null && (ZNet.instance.IsServer() && sender == ZNet.GetUID() ||
            !ZNet.instance.IsServer() && ZNet.instance.GetServerPeer()?.m_uid == sender);

        /// <summary>
        /// Replaces the totals wholesale with the server's copy; malformed JSON or a missing list
        /// leaves the previous totals and the null snapshot in place, so a client keeps requesting.
        /// </summary>
        private void ReceiveState(long sender, string json)
        {
            if (!FromServer(sender) || string.IsNullOrEmpty(json)) return;
            try
            {
                DeathTotals deserialized = Deserialize<DeathTotals>(json);
                if (deserialized?.Players == null) return;
                totals = deserialized;
                snapshot = json;
                RefreshBoards();
            }
            catch { }
        }

        private string currentNotice;
        private float noticeUntil;
        private GUIStyle noticeStyle;
        private readonly Queue<string> notices = new Queue<string>();

        /// <summary>
        /// Client-side handler. On a first death the player's row glows for 15 seconds and the
        /// board jumps to the page holding their rank, using the same order as RefreshBoards. With
        /// a page size of 10, rank index 12 gives page 1.
        /// </summary>
        private void ReceiveAnnouncement(long sender, string json)
        {
            if (!FeatureSwitches.DeathEnabled) return;
            if (!FromServer(sender) || string.IsNullOrEmpty(json) || json.Length > 4096) return;
            DeathAnnouncement data;
            try { data = Deserialize<DeathAnnouncement>(json); } catch { return; }
            if (data == null) return;
            if (data.FirstDeath && data.PlayerId != 0L)
            {
                firstDeathGlow[data.PlayerId] = Time.unscaledTime + 15f;
                var ranked = totals.Players.OrderByDescending(x => x.Deaths).ThenBy(x => x.PlayerName).ToList();
                int position = ranked.FindIndex(x => x.PlayerId == data.PlayerId);
                if (position >= 0) page = position / DeathStoneLayout.PageSize;
                pageStarted = Time.unscaledTime;
                RefreshBoards();
                // The strike effect plays only on boards showing real data, not the preview.
                if (!PreviewBoard.Value)
                    foreach (DeathScoreboard board in boards)
                        if (board != null) board.Strike();
            }
            string cause = CauseText(data);
            if (Player.m_localPlayer != null && (Announcements.Value || AnnouncementSound.Value))
            {
                notices.Enqueue($"{Clean(data.PlayerName)}{cause} (Deaths: {data.Deaths})");
                // If nothing is on screen, resetting the deadline lets the next Update show this
                // notice at once instead of waiting for an old deadline.
                if (string.IsNullOrEmpty(currentNotice)) noticeUntil = 0f;
                // Passes the current session and generation so that a sound delayed past a
                // reconnect or a clear can tell that it is stale.
                StartCoroutine(PlayDeathSoundAfterDelay(registeredRpc, effectGeneration));
            }
        }

        /// <summary>
        /// Waits the configured delay and then checks again that the feature, session, generation,
        /// player, settings and clip are all still valid. It loops the clip for repeats above 1 and
        /// destroys the object after length × repeats, so a 4 s clip with 2 repeats lasts 8 s.
        /// </summary>
        private IEnumerator PlayDeathSoundAfterDelay(ZRoutedRpc session, int generation)
        {
            yield return new WaitForSecondsRealtime(SoundDelay.Value);
            if (generation != effectGeneration || !FeatureSwitches.DeathEnabled || registeredRpc != session || ZRoutedRpc.instance != session || Player.m_localPlayer == null ||
                !AnnouncementSound.Value || SoundVolume.Value <= 0f || deathClip == null) yield break;
            GameObject go = new GameObject("Peldevik death announcement sound");
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 2D, so the volume does not depend on where the camera is.
            source.spatialBlend = 0f;
            source.outputAudioMixerGroup = null;
            source.clip = deathClip;
            int repeats = Mathf.Clamp(SoundRepeats.Value, 1, 5);
            source.loop = repeats > 1;
            go.AddComponent<DeathSoundGain>();
            activeDeathSounds.Add(go);
            source.Play();
            yield return new WaitForSecondsRealtime(deathClip.length * repeats);
            if (go != null) Destroy(go);
            activeDeathSounds.Remove(go);
        }

        /// <summary>
        /// Expires glows and redraws the boards when any glow ends. It then shows one queued notice
        /// for 7 seconds at a time, and the queue is not drained while there is no local player.
        /// </summary>
        private void Update()
        {
            if (firstDeathGlow.Count > 0)
            {
                var expired = firstDeathGlow.Where(x => Time.unscaledTime >= x.Value).Select(x => x.Key).ToList();
                foreach (long id in expired) firstDeathGlow.Remove(id);
                if (expired.Count > 0) RefreshBoards();
            }
            if (Player.m_localPlayer == null || Time.unscaledTime < noticeUntil) return;
            currentNotice = notices.Count > 0 ? notices.Dequeue() : null;
            if (currentNotice != null)
            {
                noticeUntil = Time.unscaledTime + 7f;
            }
        }

        /// <summary>
        /// Draws the current notice in the top 80% of the screen width, as a black copy offset by 2
        /// px under gold text. The font is the screen height / 40, clamped to 18..36, so 1080 gives
        /// 27.
        /// </summary>
        private void OnGUI()
        {
            if (!FeatureSwitches.DeathEnabled) return;
            if (Player.m_localPlayer == null || !Announcements.Value) return;
            if (string.IsNullOrEmpty(currentNotice)) return;
            if (noticeStyle == null)
                noticeStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true };
            noticeStyle.fontSize = Mathf.Clamp(Screen.height / 40, 18, 36);
            Rect area = new Rect(Screen.width * 0.10f, 8f, Screen.width * 0.80f, 100f);
            noticeStyle.normal.textColor = Color.black;
            GUI.Label(new Rect(area.x + 2f, area.y + 2f, area.width, area.height), currentNotice, noticeStyle);
            noticeStyle.normal.textColor = new Color(1f, .8f, .2f);
            GUI.Label(area, currentNotice, noticeStyle);
        }

        /// <summary>
        /// A killer name takes priority and is localized when a Localization instance exists.
        /// Otherwise the cause, which is the HitType name sent by Report, picks a phrase, and any
        /// unmatched cause gives " died".
        /// </summary>
        private static string CauseText(DeathAnnouncement data)
        {
            if (!string.IsNullOrEmpty(data.Killer))
            {
                string killer = Localization.instance != null ? Localization.instance.Localize(data.Killer) : data.Killer;
                return $" was killed by {Clean(killer)}";
            }
            switch (data.Cause)
            {
                case "Fall": return " died from a fall";
                case "Drowning": case "Water": return " drowned";
                case "Burning": case "CinderFire": return " burned to death";
                case "Freezing": return " froze to death";
                case "Poisoned": return " died from poison";
                case "Smoke": return " died from smoke";
                case "Tree": return " was killed by a falling tree";
                case "AshlandsLava": return " died in lava";
                case "AshlandsOcean": return " died in boiling water";
                case "EdgeOfWorld": return " fell off the edge of the world";
                default: return " died";
            }
        }

        private void RequestState()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // Sends only when a server peer is known; with none, NetworkSession retries on its
            // next tick while the snapshot is still null.
            if (server != null) ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RequestRpc);
        }

        /// <summary>
        /// Answers only a host's known peers, sending the full totals to the one who asked.
        /// </summary>
        private void SendRequestedState(long sender)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetPeer(sender) != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, StateRpc, Serialize(totals));
        }

        /// <summary>
        /// Adds each board once, draws it at once from local data, then asks for fresh totals so
        /// that it soon shows the server's view.
        /// </summary>
        internal void RegisterBoard(DeathScoreboard board)
        {
            if (!boards.Contains(board)) boards.Add(board);
            RefreshBoards();
            RequestState();
        }

        internal void UnregisterBoard(DeathScoreboard board) => boards.Remove(board);

        /// <summary>
        /// Ranks by deaths descending and then by name. With 23 rows and a page size of 10 there
        /// are 3 pages, so page 7 shows page 1, starting at row 10. The loop runs backwards so that
        /// removing destroyed boards does not skip one.
        /// </summary>
        private void RefreshBoards()
        {
            List<DeathStoneRow> rows = PreviewBoard.Value
                ? DeathStoneLayout.Preview()
                : totals.Players.OrderByDescending(x => x.Deaths).ThenBy(x => x.PlayerName)
                    .Select(x => new DeathStoneRow { Id = x.PlayerId, Name = Clean(x.PlayerName), Deaths = x.Deaths }).ToList();
            int maxPages = Math.Max(1, (rows.Count + DeathStoneLayout.PageSize - 1) / DeathStoneLayout.PageSize);
            int visiblePage = page % maxPages;
            int start = visiblePage * DeathStoneLayout.PageSize;
            for (int i = boards.Count - 1; i >= 0; i--)
            {
                if (boards[i] == null) boards.RemoveAt(i);
                else if (!FeatureSwitches.DeathEnabled) boards[i].SetBoardText("Death Note disabled.");
                else if (rows.Count == 0) boards[i].SetBoardText("No deaths recorded yet.");
                else boards[i].SetRows(rows, start, id => firstDeathGlow.TryGetValue(id, out var until) && Time.unscaledTime < until);
            }
        }

        /// <summary>
        /// Turning the death feature off drops pending notices, glows and sounds at once; turning
        /// it on asks the server for current totals.
        /// </summary>
        internal void RefreshFeatureState()
        {
            if (!FeatureSwitches.DeathEnabled)
            {
                notices.Clear();
                firstDeathGlow.Clear();
                currentNotice = null;
                foreach (GameObject sound in activeDeathSounds)
                    if (sound != null) Destroy(sound);
                activeDeathSounds.Clear();
            }
            RefreshBoards();
            if (FeatureSwitches.DeathEnabled) RequestState();
        }

        /// <summary>
        /// Server-only reset. It backs up the file, writes an empty file through a temp file and
        /// keeps a .bak copy. If any step fails, memory and clients stay unchanged; on success it
        /// re-enables saving, clears local effects and broadcasts the empty totals.
        /// </summary>
        internal bool ClearTotalsForAdmin()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            DeathTotals empty = new DeathTotals();
            string emptyJson = Serialize(empty);
            try
            {
                FeatureSwitches.BackupBeforeReset(filePath);
                string temporaryPath = filePath + ".tmp";
                File.WriteAllText(temporaryPath, emptyJson);
                if (File.Exists(filePath)) File.Replace(temporaryPath, filePath, filePath + ".bak");
                else File.Move(temporaryPath, filePath);
            }
            catch (Exception exception)
            {
                EvdaRen.ModLogger?.LogError($"Could not clear death totals: {exception.Message}");
                return false; // keep memory and clients unchanged after a failed clear
            }
            totals = empty;
            canSave = true;
            snapshot = emptyJson;
            ClearLocalEffects();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, StateRpc, emptyJson);
            return true;
        }

        /// <summary>
        /// Bumping the generation cancels sounds still waiting on their delay. Turning the preview
        /// off also raises its SettingChanged handler, which redraws the boards.
        /// </summary>
        internal void ClearLocalEffects()
        {
            PreviewBoard.Value = false;
            effectGeneration++;
            firstDeathGlow.Clear();
            notices.Clear();
            currentNotice = null;
            foreach (GameObject sound in activeDeathSounds)
                if (sound != null) Destroy(sound);
            activeDeathSounds.Clear();
            page = 0;
            RefreshBoards();
        }

        /// <summary>
        /// Server only: the file name includes the world UID, so each world keeps separate totals.
        /// A file that parses to null is treated like a parse failure.
        /// </summary>
        private void LoadTotals()
        {
            filePath = Path.Combine(Paths.ConfigPath, $"PeldevikDeaths_{ZNet.instance.GetWorldUID()}.json");
            // if parsing fails, never overwrite the only copy with empty data
            canSave = true;
            if (File.Exists(filePath))
            {
                try
                {
                    totals = Deserialize<DeathTotals>(File.ReadAllText(filePath));
                    if (totals?.Players == null) throw new InvalidDataException("Missing death entries.");
                }
                catch (Exception exception)
                {
                    totals = new DeathTotals();
                    canSave = false;
                    EvdaRen.ModLogger?.LogError($"Could not read world death totals; preserving the saved file: {exception.Message}");
                }
            }
            // Marks the server as holding a snapshot, so it never calls RequestState.
            snapshot = Serialize(totals);
            RefreshBoards();
        }

        /// <summary>
        /// Writes to a temp file first and then swaps it in, keeping the previous file as .bak. A
        /// failure is only logged, and the totals in memory remain the source for the next attempt.
        /// </summary>
        private void SaveTotals()
        {
            if (!canSave || string.IsNullOrEmpty(filePath)) return;
            try
            {
                string temporaryPath = filePath + ".tmp";
                File.WriteAllText(temporaryPath, Serialize(totals));
                if (File.Exists(filePath)) File.Replace(temporaryPath, filePath, filePath + ".bak");
                else File.Move(temporaryPath, filePath);
            }
            catch (Exception exception) { EvdaRen.ModLogger?.LogError($"Could not save world death totals: {exception.Message}"); }
        }

        /// <summary>
        /// Serializes with DataContractJsonSerializer and returns UTF-8 JSON text; used both for
        /// the RPC payloads and for the save file.
        /// </summary>
        private static string Serialize<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Throws on malformed input; every caller wraps it in a try block.
        /// </summary>
        private static T Deserialize<T>(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }

    /// <summary>
    /// The prefix records the last hit only when the local player is not yet dead, and the postfix
    /// reports only when that same player is now dead. A call on an already dead player, or one
    /// that does not kill, is therefore never reported, and Capture carries the hit between the
    /// two.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerDeathReportPatch
    {
        /// <summary>
        /// Resolved by reflection; if the field is not found, the hit is null and Report sends the
        /// cause "Undefined".
        /// </summary>
        private static readonly System.Reflection.FieldInfo LastHit =
            AccessTools.Field(typeof(Character), "m_lastHit");

        private sealed class Capture { internal HitData Hit; }

        private static void Prefix(Player __instance, out Capture __state)
        {
            __state = __instance == Player.m_localPlayer && !__instance.IsDead()
                ? new Capture { Hit = LastHit?.GetValue(__instance) as HitData } : null;
        }

        private static void Postfix(Player __instance, Capture __state)
        {
            if (__state != null && __instance == Player.m_localPlayer && __instance.IsDead())
                DeathTracker.Instance?.Report(__instance, __state.Hit);
        }
    }
}
