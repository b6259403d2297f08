/*
 * Runs races end to end through World's scripted host: registration at the start rune, the horn
 * countdown, finishes, deaths, the scoreboard's text children and the saved events file. Most
 * tests call Grounds first, so the host (the only race admin) and a peer stand beside a built
 * start rune, horn, finish rune and board. Commands after "as" act as that player. Several checks
 * read the JSON at World.Saved or call EventHistoryArchive's Read and BrowseIndex directly.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace EvdaRen.Tests
{
    public class RaceTests : World
    {
        /// <summary>
        /// Reads the text of one child of the placed scoreboard; ScoreText is the race column.
        /// </summary>
        private static string Board(string child = "ScoreText") => Text("M_EM_Scoreboard", child);

        [Fact]
        public void RaceRunsFromTheHornToTheSavedEvent()
        {
            Grounds();
            // Both players register and the host blows the horn. The wait of 8 outlasts the
            // countdown, then the host finishes. The peer dies once during the race before
            // finishing.
            string race = Run("use M_EM_Start_Rune", "as Bjorn", "use M_EM_Start_Rune", "as Astrid", "use M_EM_Horn", "wait 8",
                "use M_EM_Finish_Rune", "as Bjorn", "die Fall", "use M_EM_Finish_Rune");
            Assert.Contains("[Center message] Bjorn is registered for the race.", race);
            Assert.Contains("[sound] Peldevik race horn sound: viking-war-horn_1, volume 1, 3D at (4, 0, 0)", race);
            // (?s) lets dots span newlines, so the order horn, 3, 2, 1, GO, finish can be matched
            // across the messages.
            Assert.Matches(@"(?s)horn_1.*message\] 3\n.*message\] 2\n.*message\] 1\n.*message\] GO!\n.*Astrid finished in 00:01\.\d\d", race);
            // The closing horn plays 2D, unlike the start horn placed at the horn's position.
            Assert.Contains("[sound] Peldevik race horn sound: viking-war-horn_3, volume 1, 2D", race);
            Assert.Matches(@"^1\. Astrid  00:01\.\d\d\n2\. Bjorn  00:01\.\d\d$", Board());
            // Only the peer's death during the race is counted.
            Assert.Equal("Astrid  0\nBjorn  1", Board("RaceDeathText"));
            // The selected newest entry carries the coloured marker, its number, its date and its
            // racer count.
            Assert.Matches(@"^<color=#D6AD61>> </color><b>#1  \d{4}-\d\d-\d\d  2 racers</b>$", Board("EventHistoryText"));
            Assert.Matches("\"Number\":1,\"ParticipantCount\":2,.*\"PlayerName\":\"Astrid\"", File.ReadAllText(Saved("Events")));
        }

        [Fact]
        public void RaceTimesStayExactOverAnHourAndOnAServerUpForDays()
        {
            // At 600000 a float can only step in 0.0625 s, so exact hundredths below need timing
            // that does not rest on float game time.
            Engine.Frame(600000f); // the server has been up for a week
            Grounds();
            // Minutes keep counting past 60 instead of rolling over into hours.
            Assert.Contains("Astrid finished in 61:58.10", Run("use M_EM_Start_Rune", "use M_EM_Horn", "wait 3725", "use M_EM_Finish_Rune"));
            Assert.StartsWith("1. Astrid  61:58.10", Board());
        }

        [Fact]
        public void RaceDeathsCountOnlyForRunningRacers()
        {
            Grounds();
            // The peer dies before the horn (not counted) and during the race (counted). The host
            // finishes and then dies (not counted), then blows the horn again to end the race. A
            // last death by the peer comes after the end and is not counted either.
            Run("use M_EM_Start_Rune", "as Bjorn", "use M_EM_Start_Rune", "die Fall", "respawn", "as Astrid", "use M_EM_Horn", "wait 8",
                "as Bjorn", "die Fall", "respawn", "as Astrid", "use M_EM_Finish_Rune", "die Fall", "respawn", "use M_EM_Horn", "as Bjorn", "die Fall");
            // the horn ended the race with Bjorn unfinished
            Assert.Matches(@"^1\. Astrid  00:0\d\.\d\d\nBjorn  DNF$", Board());
            Assert.Equal("Astrid  0\nBjorn  1", Board("RaceDeathText"));
            // The unfinished racer is saved with Finished false and its one death.
            Assert.Contains("{\"Deaths\":1,\"Finished\":false,\"PlayerName\":\"Bjorn\"", File.ReadAllText(Saved("Events")));
        }

        [Fact]
        public void BoardSplitsForRaceDeathsAndPreviewsSampleRacers()
        {
            Grounds();
            Run("use M_EM_Start_Rune");
            // Before the horn a registered racer shows as ready with zero deaths.
            Assert.Equal(("Astrid  ready", "Astrid  0"), (Board(), Board("RaceDeathText")));
            Transform race = Host.Placed["M_EM_Scoreboard"].transform.Find("ScoreText"), deaths = race.parent.Find("RaceDeathText");
            float split = ((RectTransform)race).sizeDelta.x;
            Run("set ShowRaceDeaths false");
            Assert.False(deaths.gameObject.activeSelf);
            // Hiding the deaths column widens the race column past its split width.
            Assert.True(((RectTransform)race).sizeDelta.x > split);
            Run("set PreviewEventBoard true");
            // The preview replaces the live text with sample racers, and turning it off restores
            // the live text.
            Assert.StartsWith("1. Halvard  02:15.40\n2. Bjorn  02:32.10\n", Board());
            Run("set PreviewEventBoard false");
            Assert.Equal("Astrid  ready", Board());
        }

        [Fact]
        public void AdminsBrowseTheHistoryWithinItsBounds()
        {
            SavedEvents(3);
            Grounds();
            // newest first and selected; Up stops at the first, Down at the last, Enter shows its results
            Assert.StartsWith("<color=#D6AD61>> </color><b>#3  2024-05-03  2 racers</b>\n#2  2024-05-02  2 racers\n", Board("EventHistoryText"));
            // The hover text names the action, and the first use selects the newest event as
            // "Event 1 of 3".
            Assert.Contains("Previous Event\n[<color=yellow><b>E</b></color>] Browse saved events", Run("use M_EM_Scoreboard/Up"));
            Assert.Equal("Event 1 of 3", Board("EventHistorySelection"));
            // Three Downs from the first entry stop at the third and do not wrap.
            Run("use M_EM_Scoreboard/Down", "use M_EM_Scoreboard/Down", "use M_EM_Scoreboard/Down");
            Assert.Equal("Event 3 of 3", Board("EventHistorySelection"));
            Assert.EndsWith("\n<color=#D6AD61>> </color><b>#1  2024-05-01  2 racers</b>", Board("EventHistoryText"));
            Run("use M_EM_Scoreboard/Enter");
            Assert.Equal("#1  2024-05-01\n1. Astrid  01:05.00\nBjorn  DNF", Board("EventHistoryText"));
            // BrowseIndex clamps: 0 with -1 stays at 0, 2 with +1 of 3 stays at 2, and a count of
            // 0 gives -1, no selection.
            Assert.Equal((0, 2, -1), (EventHistoryArchive.BrowseIndex(0, -1, 3), EventHistoryArchive.BrowseIndex(2, 1, 3), EventHistoryArchive.BrowseIndex(-1, 1, 0)));
        }

        [Fact]
        public void OnlyRaceAdminsBlowTheHornOrSelectHistory()
        {
            Grounds();
            // The peer registers but is no race admin, so the horn is refused and no sound plays.
            string horn = Run("as Bjorn", "use M_EM_Start_Rune", "use M_EM_Horn", "wait 5");
            Assert.Contains("Race Horn\nRace admins only\n[rpc to Bjorn] PeldevikEvent_Message: Only configured race admins can start races.", horn);
            Assert.DoesNotContain("[sound]", horn);
            string history = Run("use M_EM_Scoreboard/Down");
            Assert.Contains("Next Event\nRace admins only\n[Center message] Only configured race admins can select event history.", history);
            // the server checks too, whatever the peer's game shows
            Assert.Contains("[rpc to Bjorn] PeldevikEvent_Message: Only configured race admins can select event history.",
                Send("PeldevikEvent_Action", 3, 1, Vector3.zero));
            // names match whatever their case and surrounding spaces
            Assert.Contains("[sound] Peldevik race horn sound", Run("set RaceAdmins Astrid, bjorn ", "use M_EM_Horn"));
        }

        [Fact]
        public void HistoryFileIsCheckedWholeAndAnUnreadableOneIsKept()
        {
            // Until anything is written, the path holds no file.
            string path = Saved("Events");
            // no file is an empty history; a file failing any check throws as a whole
            Assert.Empty(EventHistoryArchive.Read(path).Events);
            // In turn: no Events list, a null entry, an event without Results, number 0, and a
            // number used twice.
            foreach (string bad in new[] { "{}", "{\"Events\":[null]}", "{\"Events\":[{\"Number\":1}]}", "{\"Events\":[{\"Number\":0,\"Results\":[]}]}",
                "{\"Events\":[{\"Number\":2,\"Results\":[]},{\"Number\":2,\"Results\":[]}]}" })
            {
                File.WriteAllText(path, bad);
                Assert.Throws<InvalidDataException>(() => EventHistoryArchive.Read(path));
            }
            // the session logs a file that fails a check, and a race ending after it leaves the file as it is
            Assert.Contains("[Error  : EvdaRen] Could not read world event history; preserving the saved file", Reload());
            Grounds();
            Assert.Contains("Astrid finished", Run("use M_EM_Start_Rune", "use M_EM_Horn", "wait 8", "use M_EM_Finish_Rune"));
            // The race finished, yet the duplicate-number file is left exactly as it was.
            Assert.Equal("{\"Events\":[{\"Number\":2,\"Results\":[]},{\"Number\":2,\"Results\":[]}]}", File.ReadAllText(path));
        }
    }
}
