/*
 * Runs a race whose state lives on the server. Interactables send numbered actions to the server
 * over a routed RPC: 0 register, 1 horn, 2 finish, 3 history selection and 4 state request. The
 * server keeps the racers, the phase and the saved history, and rebuilds three strings that it
 * sends to every peer. Each peer hands those strings to its registered scoreboards. NetworkSession
 * checks once a second for a new ZRoutedRpc. When it finds one, it resets all state and registers
 * the handlers, then the server loads the world's history file and a client asks for the state. A
 * generation counter stops stale countdowns.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace EvdaRen
{
    public class PeldevikTriathlonManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object, so a newer
        /// instance is never cleared by an older one.
        /// </summary>
        internal static PeldevikTriathlonManager Instance;
        internal static ConfigEntry<bool> PreviewEventBoard;
        private static ConfigEntry<string> RaceAdmins;
        private const string ActionRpc = "PeldevikEvent_Action";
        private const string StateRpc = "PeldevikEvent_State";
        private const string HornRpc = "PeldevikEvent_Horn";
        private const string MessageRpc = "PeldevikEvent_Message";
        /// <summary>
        /// RaceScoreboard removes this exact literal from the board text, so a change here needs
        /// the same change there.
        /// </summary>
        private const string Heading = "PELDEVIK EVENT GROUNDS\n\n";
        private const string Disabled = Heading + "Event Manager disabled.";
        private enum Phase { Open, Countdown, Running, Ended }

        private readonly List<RaceScoreboard> boards = new List<RaceScoreboard>();
        /// <summary>
        /// racers holds only the current race; history holds completed events and is what gets
        /// written to disk.
        /// </summary>
        private List<CompletedEventResult> racers = new List<CompletedEventResult>();
        private EventHistoryFile history = new EventHistoryFile();
        private Phase phase;
        private ZRoutedRpc registeredRpc;
        /// <summary>
        /// These three strings are the StateRpc arguments. The server builds them in UpdateTexts; a
        /// client keeps whatever the server last sent.
        /// </summary>
        private string filePath, payload, historyText, selectionText;
        /// <summary>
        /// canSave is false after a failed read, so a broken file is never overwritten. Until
        /// stateReceived is true, a client keeps requesting state. showingEvent switches history
        /// between the list and one selected event.
        /// </summary>
        private bool canSave, stateReceived, showingEvent;
        private double startTime;
        /// <summary>
        /// selected indexes events ordered newest first and is -1 when there are none; generation
        /// rises on every new session and every cancel.
        /// </summary>
        private int selected, generation;

        internal static void Initialize(ConfigFile config)
        {
            PreviewEventBoard = config.Bind("Race Event", "PreviewEventBoard", false, "Local visual preview: display sample racers without changing the race or saved event history. Turn off to display the real race.");
            RaceAdmins = config.Bind("Race Event", "RaceAdmins", "", new ConfigDescription("Comma-separated player names allowed to blow the race horn and select event history. Synced from the server.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private void Awake()
        {
            Instance = this;
            // Texts are built before any network session, so a board that registers early already
            // gets a complete payload.
            UpdateTexts();
            StartCoroutine(NetworkSession());
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private IEnumerator NetworkSession()
        {
            while (true)
            {
                if (ZRoutedRpc.instance == null || ZNet.instance == null)
                {
                    // Forgetting the registration makes the next ZRoutedRpc count as new, so all
                    // state is rebuilt when the network returns.
                    registeredRpc = null;
                    yield return new WaitForSecondsRealtime(1f);
                    continue;
                }

                // A different ZRoutedRpc object means a new session. All race state is reset and
                // generation is bumped so countdowns from the old session stop at their next
                // check.
                if (registeredRpc != ZRoutedRpc.instance)
                {
                    generation++;
                    racers = new List<CompletedEventResult>();
                    history = new EventHistoryFile();
                    phase = Phase.Open;
                    selected = 0;
                    canSave = stateReceived = showingEvent = false;
                    filePath = null;
                    ZRoutedRpc.instance.Register<int, int, Vector3>(ActionRpc, ReceiveAction);
                    ZRoutedRpc.instance.Register<string, string, string>(StateRpc, ReceiveState);
                    ZRoutedRpc.instance.Register<string, Vector3, bool>(HornRpc, ReceiveHorn);
                    ZRoutedRpc.instance.Register<string>(MessageRpc, ReceiveMessage);
                    FeatureSwitches.RegisterAdminRpcs();
                    registeredRpc = ZRoutedRpc.instance;
                    // LoadHistory broadcasts on the server; a client first shows its own texts,
                    // then asks the server.
                    if (ZNet.instance.IsServer()) LoadHistory();
                    else
                    {
                        UpdateTexts();
                        PushLocal();
                        RequestState();
                    }
                }
                else if (!ZNet.instance.IsServer() && !stateReceived) RequestState();

                yield return new WaitForSecondsRealtime(1f);
            }
        }

        internal static bool SendAction(int action, int value, Vector3 position)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return false;
            // The server sends to its own UID; a client targets the server peer. With no server
            // peer the action is dropped and false is returned, and RaceInteract passes that back
            // as the interaction result.
            long server = ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
            if (server == 0L) return false;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, ActionRpc, action, value, position);
            return true;
        }

        /// <summary>
        /// Names match case-insensitively with both sides trimmed, so a setting of "a, B" admits "b
        /// ". An empty or blank name never matches.
        /// </summary>
        private static bool IsAdminName(string name) => !string.IsNullOrWhiteSpace(name) &&
            (RaceAdmins?.Value ?? "").Split(',').Any(x => string.Equals(x.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

        internal bool IsConfiguredAdmin(Player player) => player != null && IsAdminName(player.GetPlayerName());

        internal void RequestHistorySelection(Player player, int direction)
        {
            if (player != null) SendAction(3, direction, Vector3.zero);
        }

        private void RequestState()
        {
            if (ZNet.instance != null && !ZNet.instance.IsServer()) SendAction(4, 0, Vector3.zero);
        }

        private void ReceiveAction(long sender, int action, int value, Vector3 position)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // State requests skip the feature switch, so even with the event disabled a known peer
            // is still sent the current texts.
            if (action == 4)
            {
                if (ZNet.instance.GetPeer(sender) != null) ZRoutedRpc.instance.InvokeRoutedRPC(sender, StateRpc, payload, historyText, selectionText);
                return;
            }
            // The name comes from the server's own records (the local player for the host, the
            // peer entry otherwise), never from the message, and DeathTracker.Clean is applied
            // before any comparison.
            string name = sender == ZNet.GetUID() ? Player.m_localPlayer?.GetPlayerName() : ZNet.instance.GetPeer(sender)?.m_playerName;
            if (string.IsNullOrWhiteSpace(name)) return;
            name = DeathTracker.Clean(name);
            // While the event is disabled, every action except a state request only gets a message
            // back.
            if (!FeatureSwitches.EventEnabled) Message(sender, "Event Manager disabled.");
            else if (action == 0) Register(sender, name);
            else if (action == 1) Horn(sender, name, position);
            else if (action == 2) Finish(sender, name);
            else if (action == 3) SelectHistory(sender, name, value);
        }

        private void Register(long sender, string name)
        {
            // An ended race is cleared by the next registration, so its final board stays up until
            // someone registers.
            if (phase == Phase.Countdown || phase == Phase.Running) { Message(sender, "Registration is closed while a race is running."); return; }
            if (phase == Phase.Ended)
            {
                racers = new List<CompletedEventResult>();
                phase = Phase.Open;
            }
            if (racers.Any(x => x.PlayerName == name)) { Message(sender, $"{name} is already registered."); return; }
            racers.Add(new CompletedEventResult { PlayerName = name });
            Message(ZRoutedRpc.Everybody, $"{name} is registered for the race.");
            Broadcast();
        }

        private void Horn(long sender, string name, Vector3 position)
        {
            // Checks run in this order: admin, running (ends the race), ended or empty (refused),
            // open (starts the countdown). A horn during Countdown matches no branch and does
            // nothing.
            if (!IsAdminName(name)) Message(sender, "Only configured race admins can start races.");
            else if (phase == Phase.Running) EndRace();
            else if (phase == Phase.Ended || racers.Count == 0) Message(sender, "No racers are registered.");
            else if (phase == Phase.Open)
            {
                phase = Phase.Countdown;
                string sound = HornSoundSettings.SelectedSound.Value;
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, HornRpc, sound, position, false);
                // The countdown waits for the horn sound's duration first, and captures generation
                // and the RPC object for its later checks.
                StartCoroutine(Countdown(generation, registeredRpc, HornSoundSettings.Duration(sound)));
            }
        }

        private IEnumerator Countdown(int session, ZRoutedRpc rpc, float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            foreach (string count in new[] { "3", "2", "1", "GO!" })
            {
                // Each step rechecks generation, the RPC object and the phase, so a cancel or a
                // new session stops it without further counts.
                if (session != generation || rpc != ZRoutedRpc.instance || phase != Phase.Countdown) yield break;
                Message(ZRoutedRpc.Everybody, count);
                if (count != "GO!") yield return new WaitForSecondsRealtime(1f);
            }
            phase = Phase.Running;
            // Race time is unscaled time measured from the moment GO! is sent.
            startTime = Time.unscaledTimeAsDouble;
            Broadcast();
        }

        private void Finish(long sender, string name)
        {
            // Only unfinished racers of a running race match, so a second finish gets the
            // not-in-race message.
            CompletedEventResult racer = phase == Phase.Running ? racers.FirstOrDefault(x => x.PlayerName == name && !x.Finished) : null;
            if (racer == null) { Message(sender, "You are not in a running race."); return; }
            racer.Finished = true;
            racer.TimeSeconds = (float)(Time.unscaledTimeAsDouble - startTime);
            Message(ZRoutedRpc.Everybody, $"{name} finished in {Format(racer.TimeSeconds)}");
            // The last finisher ends the race; otherwise the board is just updated.
            if (racers.All(x => x.Finished)) EndRace();
            else Broadcast();
        }

        private void EndRace()
        {
            phase = Phase.Ended;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, HornRpc, HornSoundSettings.SelectedEndSound.Value, Vector3.zero, true);
            history.Events.Add(new CompletedEvent
            {
                Number = history.Events.Count == 0 ? 1 : history.Events.Max(x => x.Number) + 1,
                CompletedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ParticipantCount = racers.Count,
                Results = Ranked(racers).Select(x => new CompletedEventResult { PlayerName = x.PlayerName, TimeSeconds = x.TimeSeconds, Deaths = x.Deaths, Finished = x.Finished }).ToList()
            });
            selected = 0;
            showingEvent = false;
            // after a failed read the file is kept as it is, like DeathTracker
            if (canSave)
                try { EventHistoryArchive.Write(filePath, history); }
                catch (Exception exception) { EvdaRen.ModLogger?.LogError($"Could not save event history: {exception.Message}"); }
            Broadcast();
        }

        private void SelectHistory(long sender, string name, int direction)
        {
            if (!IsAdminName(name)) { Message(sender, "Only configured race admins can select event history."); return; }
            // Direction 0 shows the selected event, if any exist. Any other direction returns to
            // the list and moves by exactly one step, so a value of 5 still moves by 1.
            showingEvent = direction == 0 && history.Events.Count > 0;
            if (direction != 0) selected = EventHistoryArchive.BrowseIndex(selected, Math.Sign(direction), history.Events.Count);
            Broadcast();
        }

        internal void RecordRaceDeath(string name)
        {
            // Deaths count only on the server, only while running, and only for racers who have
            // not finished.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || phase != Phase.Running) return;
            CompletedEventResult racer = racers.FirstOrDefault(x => x.PlayerName == name && !x.Finished);
            if (racer == null) return;
            racer.Deaths++;
            Broadcast();
        }

        private void CancelRace()
        {
            // Bumping generation stops a pending countdown; history is left untouched.
            generation++;
            racers = new List<CompletedEventResult>();
            phase = Phase.Open;
        }

        private void Message(long target, string text) => ZRoutedRpc.instance.InvokeRoutedRPC(target, MessageRpc, text);

        private void ReceiveState(long sender, string board, string events, string selection)
        {
            // Only a client accepts state, and only from the server.
            if (ZNet.instance == null || ZNet.instance.IsServer() || !DeathTracker.FromServer(sender)) return;
            payload = board;
            historyText = events;
            selectionText = selection;
            stateReceived = true;
            PushLocal();
        }

        private void ReceiveHorn(long sender, string sound, Vector3 position, bool global)
        {
            if (DeathTracker.FromServer(sender) && FeatureSwitches.EventEnabled) HornSoundSettings.Play(sound, position, false, global);
        }

        private void ReceiveMessage(long sender, string text)
        {
            if (DeathTracker.FromServer(sender) && MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }

        private void Broadcast()
        {
            UpdateTexts();
            PushLocal();
            if (ZRoutedRpc.instance != null && registeredRpc == ZRoutedRpc.instance)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, StateRpc, payload, historyText, selectionText);
        }

        /// <summary>
        /// Minutes come from the total, and seconds and hundredths from TimeSpan: 75.5 gives
        /// 01:15.50, and 3725 gives 62:05.00.
        /// </summary>
        private static string Format(float seconds) => $"{(int)(seconds / 60f):00}:" + TimeSpan.FromSeconds(seconds).ToString(@"ss\.ff");

        /// <summary>
        /// Dates that fail to parse show as unknown.
        /// </summary>
        private static string Date(CompletedEvent entry) =>
            DateTime.TryParse(entry.CompletedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date)
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "unknown";

        private static IEnumerable<CompletedEventResult> Ranked(List<CompletedEventResult> results) =>
            results.Where(x => x.Finished).OrderBy(x => x.TimeSeconds).Concat(results.Where(x => !x.Finished));

        // finished racers come first in Ranked, so a finished racer's rank is its position
        private static string Lines(List<CompletedEventResult> results, string unfinished) =>
            string.Join("\n", Ranked(results).Select((x, i) => x.Finished ? $"{i + 1}. {x.PlayerName}  {Format(x.TimeSeconds)}" : $"{x.PlayerName}  {unfinished}"));

        private void UpdateTexts()
        {
            // Unfinished racers are labeled ready before the race, racing during it, and DNF after
            // it.
            string state = phase == Phase.Running ? "racing" : phase == Phase.Ended ? "DNF" : "ready";
            // The payload is the heading and race lines, then the unit separator, then the deaths
            // section; while disabled it is only the Disabled text, with no separator.
            payload = !FeatureSwitches.EventEnabled ? Disabled
                : Heading + (racers.Count == 0 ? "Register at the start rune." : Lines(racers, state)) + '\u001F' + "RACE DEATHS\n\n" +
                  (racers.Count == 0 ? "Waiting for racers..." : string.Join("\n", Ranked(racers).Select(x => $"{x.PlayerName}  {x.Deaths}")));
            List<CompletedEvent> events = history.Events.OrderByDescending(x => x.Number).ToList();
            // selected is clamped on every rebuild, so a shrinking history never leaves an index
            // past the list.
            selected = events.Count == 0 ? -1 : Mathf.Clamp(selected, 0, events.Count - 1);
            selectionText = events.Count == 0 ? "No saved events" : $"Event {selected + 1} of {events.Count}";
            if (events.Count == 0) historyText = "EVENT HISTORY\n\nNo completed events yet.";
            else if (showingEvent) historyText = $"EVENT HISTORY\n\n#{events[selected].Number}  {Date(events[selected])}\n" + Lines(events[selected].Results, "DNF");
            else historyText = "EVENT HISTORY\n\n" + string.Join("\n", events.Select((x, i) =>
            {
                string line = $"#{x.Number}  {Date(x)}  {x.ParticipantCount} racers";
                // RaceScoreboard replaces this exact markup, so both must change together.
                return i == selected ? "<mark=#FFD54F66><color=#FFFFFF><b> > " + line + " </b></color></mark>" : line;
            }));
        }

        private void PushLocal()
        {
            // The loop runs backwards so that destroyed boards can be removed while iterating.
            for (int i = boards.Count - 1; i >= 0; i--)
            {
                if (boards[i] == null) boards.RemoveAt(i);
                else
                {
                    boards[i].SetBoardText(payload);
                    boards[i].SetHistoryText(historyText, selectionText);
                }
            }
        }

        internal void RegisterLocalBoard(RaceScoreboard board)
        {
            // A newly registered board receives the current texts at once instead of waiting for
            // the next broadcast.
            if (!boards.Contains(board)) boards.Add(board);
            board.SetBoardText(payload);
            board.SetHistoryText(historyText, selectionText);
        }

        internal void UnregisterLocalBoard(RaceScoreboard board) => boards.Remove(board);

        internal void RefreshDeathColumns() => PushLocal();

        internal void RefreshClearedEvents()
        {
            HornSoundSettings.StopRaceSounds();
            PushLocal();
        }

        internal void RefreshFeatureState()
        {
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            if (!FeatureSwitches.EventEnabled)
            {
                // Disabling cancels the race on the server only, while every peer stops race
                // sounds.
                if (server) CancelRace();
                HornSoundSettings.StopRaceSounds();
            }
            if (server) Broadcast();
            else if (FeatureSwitches.EventEnabled) RequestState();
            else
            {
                payload = Disabled;
                PushLocal();
            }
        }

        internal bool ClearEventsForAdmin()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            EventHistoryFile empty = new EventHistoryFile();
            try
            {
                // The backup and the write happen before any in-memory change, so a failure
                // returns with the race and history as they were.
                FeatureSwitches.BackupBeforeReset(filePath);
                EventHistoryArchive.Write(filePath, empty);
            }
            catch (Exception exception)
            {
                EvdaRen.ModLogger?.LogError($"Could not clear event history: {exception.Message}");
                return false; // keep the race, history and clients unchanged after a failed clear
            }
            history = empty;
            // A successful write proves the file can be saved again, even after an earlier read
            // failure.
            canSave = true;
            showingEvent = false;
            CancelRace();
            HornSoundSettings.StopRaceSounds();
            Broadcast();
            return true;
        }

        private void LoadHistory()
        {
            // Each world has its own history file, named by its UID, in the config folder.
            filePath = Path.Combine(Paths.ConfigPath, $"PeldevikEvents_{ZNet.instance.GetWorldUID()}.json");
            // if parsing fails, never overwrite the only copy with empty data
            canSave = true;
            try { history = EventHistoryArchive.Read(filePath); }
            catch (Exception exception)
            {
                history = new EventHistoryFile();
                canSave = false;
                EvdaRen.ModLogger?.LogError($"Could not read world event history; preserving the saved file: {exception.Message}");
            }
            Broadcast();
        }
    }
}
