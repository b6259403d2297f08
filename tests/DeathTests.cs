/*
 * Checks death handling, driven by commands and by PeldevikDeaths_Report messages. A local death
 * is saved to disk, ranked on the scoreboard, announced on screen and followed by a delayed,
 * repeating sound. The tests also cover totals across sessions, the sample-name preview, how peer
 * reports are validated, the wording for each cause, and the board's thirty-row pages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdaRen.Tests
{
    public class DeathTests : World
    {
        /// <summary>
        /// Cell returns the text the World helper Text gives for a named scoreboard element, such
        /// as DeathName_0 for the first row's name.
        /// </summary>
        private static string Cell(string name) => Text("M_EM_Death_Scoreboard", name);

        /// <summary>
        /// Report builds a death-report JSON body, by default with a 32-character hex event id; a
        /// caller passes another id, such as short, to send one that is refused.
        /// </summary>
        private static string Report(long playerId, string name, string eventId = "0123456789abcdef0123456789abcdef") =>
            $"{{\"Cause\":\"Fall\",\"EventId\":\"{eventId}\",\"Killer\":\"\",\"PlayerId\":{playerId},\"PlayerName\":\"{name}\"}}";

        [Fact]
        public void LocalDeathIsSavedRankedAnnouncedAndSounded()
        {
            string death = Run("set DeathSoundRepeats 2", "join Astrid", "build M_EM_Death_Scoreboard 0 0", "die Fall");
            Assert.Contains("[screen] Astrid died from a fall (Deaths: 1)", death);
            Assert.Contains($"\"Deaths\":1,\"PlayerId\":{Host.Players["Astrid"].GetPlayerID()},\"PlayerName\":\"Astrid\"", File.ReadAllText(Saved("Deaths")));
            Assert.Equal(new[] { "1.", "Astrid", "1" }, new[] { Cell("DeathRank_0"), Cell("DeathName_0"), Cell("DeathCount_0") });
            // the sound waits for its delay, plays at the death gain (250 %) and repeats
            Assert.DoesNotContain("[sound]", Run("wait 1.8"));
            // The sound starts between 1.8 s and 2.0 s after the death, and level 2.5 is the 250 %
            // death gain.
            Assert.Contains("[sound] Peldevik death announcement sound: death_note, volume 1, 2D, level 2.5", Run("wait 0.2"));
            Assert.Contains("sound Peldevik death announcement sound", Run("wait 6", "show"));
            // With two repeats it is still listed 8 s after the death and gone by 10.5 s.
            Assert.DoesNotContain("death announcement sound", Run("wait 2.5", "show"));
        }

        [Fact]
        public void SavedTotalsStayWithTheirPlayerInTheNextSession()
        {
            Run("join Astrid", "join [Viking]Bjorn", "die Fall");
            Host.NewWorld();
            // Bjorn's notice must read 1 after the reload even though he now joins first, so the
            // first session's death stays with its own player.
            Assert.Contains("[screen] [Viking]Bjorn died from a fall (Deaths: 1)", Run("join [Viking]Bjorn", "join Astrid", "die Fall"));
        }

        [Fact]
        public void PreviewShowsThirtySamplePlayersAndKeepsTheTotals()
        {
            Run("join Gudrun", "build M_EM_Death_Scoreboard 0 0", "die Fall", "set PreviewDeathBoard true");
            var names = Enumerable.Range(0, 30).Select(i => Cell($"DeathName_{i}")).ToList();
            // All thirty rows are filled with sample names such as Einar, and the real player
            // Gudrun is hidden.
            Assert.All(names, name => Assert.NotEqual("", name));
            Assert.Contains("Einar", names);
            Assert.DoesNotContain("Gudrun", names);
            Run("set PreviewDeathBoard false");
            // Turning the preview off restores the real totals kept underneath it.
            Assert.Equal("Gudrun", Cell("DeathName_0"));
        }

        [Fact]
        public void ReportsAreRefusedWhenMalformedRepeatedOrForAnotherPlayer()
        {
            Run("join Astrid", "join Bjorn", "build M_EM_Death_Scoreboard 0 0");
            long bjorn = Host.Players["Bjorn"].GetPlayerID();
            // the host's game may report only its own player
            Send("PeldevikDeaths_Report", Report(bjorn, "Bjorn"));
            Run("as Bjorn");
            // A truncated body and a report whose event id is short are both refused.
            Send("PeldevikDeaths_Report", "{\"Cause\":");
            Send("PeldevikDeaths_Report", Report(bjorn, "Bjorn", "short"));
            // a peer's report counts once per event id, under the peer's own name
            Send("PeldevikDeaths_Report", Report(bjorn, "Astrid"));
            Send("PeldevikDeaths_Report", Report(bjorn, "Astrid"));
            // Only one row exists, naming Bjorn with a count of 1 and leaving row two empty, so
            // every other report was refused.
            Assert.Equal(new[] { "Bjorn", "1", "" }, new[] { Cell("DeathName_0"), Cell("DeathCount_0"), Cell("DeathName_1") });
        }

        [Fact]
        public void NoticeNamesTheKillerOrTheCause()
        {
            Run("join Astrid");
            var causes = new Dictionary<string, string>
            {
                ["EnemyHit Greyling Brute"] = "was killed by Greyling Brute", ["Fall"] = "died from a fall", ["Water"] = "drowned",
                ["CinderFire"] = "burned to death", ["Freezing"] = "froze to death", ["Poisoned"] = "died from poison",
                ["Smoke"] = "died from smoke", ["Tree"] = "was killed by a falling tree", ["AshlandsLava"] = "died in lava",
                ["AshlandsOcean"] = "died in boiling water", ["EdgeOfWorld"] = "fell off the edge of the world", ["Impact"] = "died"
            };
            foreach (var cause in causes)
                Assert.Contains($"[screen] Astrid {cause.Value} (Deaths: ", Run("die " + cause.Key, "respawn", "wait 7"));
        }

        [Fact]
        public void BoardShowsThirtyRowsAPageAndTurnsToAGlowingFirstDeath()
        {
            // Thirty-one players is one more than a thirty-row page, so the last death lands on
            // page two.
            string[] players = Enumerable.Range(0, 31).Select(i => $"P{i:00}").ToArray();
            Run(players.Select(p => "join " + p).Append("build M_EM_Death_Scoreboard 0 0").ToArray());
            // Every player dies once in turn, so P30 dies last and takes rank 31.
            string deaths = Run(players.SelectMany(p => new[] { "as " + p, "die Fall" }).Append("show").ToArray());
            Assert.Contains("effect Death stone lightning: playing", deaths);
            // the newest first death (P30, rank 31) turns the board to its page and glows blue for 15 s
            Assert.Equal(new[] { "31.", "P30", "", "" }, new[] { Cell("DeathRank_0"), Cell("BlueDeathName_0"), Cell("DeathRank_1"), Cell("BlueDeathName_1") });
            Run("wait 16");
            // After 16 s the glow has ended and the board is back on page one, with rank 1 in row
            // 0 and rank 30 in row 29.
            Assert.Equal(new[] { "1.", "", "30." }, new[] { Cell("DeathRank_0"), Cell("BlueDeathName_0"), Cell("DeathRank_29") });
            Run("wait 10");
            // By 26 s the board has turned to page two again, starting at rank 31.
            Assert.Equal("31.", Cell("DeathRank_0"));
        }
    }
}
