using System.IO;
using System.Linq;
using Xunit;

namespace EvdaRen.Tests
{
    public class SwitchTests : World
    {
        private string Backup(string kind) => File.ReadAllText(Directory.GetFiles(Folder, Path.GetFileName(Saved(kind)) + ".before-reset-*.bak").Single());

        [Fact]
        public void AdminsSwitchFeaturesAndClearDeathNamesAfterTwoClicks()
        {
            Run("join Astrid", "join Bjorn", "build M_EM_Death_Scoreboard 0 0", "die Fall");
            // a peer that is no admin sees the row greyed out, and its click does nothing
            Assert.Contains("[On] (greyed) [Clear Death Names] (greyed)", Run("as Bjorn", "press DeathNoteEnabled On"));
            Assert.True((bool)Host.Entry("DeathNoteEnabled").BoxedValue);
            Run("as Astrid", "press DeathNoteEnabled On");
            Assert.Equal("Death Note disabled.", Text("M_EM_Death_Scoreboard", "CarvedNames_0"));
            // the first click arms the button, the second sends the clear; the server backs the file up first
            string clear = Run("press DeathNoteEnabled Off", "press DeathNoteEnabled Clear Death Names", "press DeathNoteEnabled Confirm Clear Death Names");
            Assert.Contains("[On] [Clear Death Names]\n> press DeathNoteEnabled Confirm Clear Death Names\n[Center message] Death names and totals cleared.", clear);
            Assert.Equal("No deaths recorded yet.", Text("M_EM_Death_Scoreboard", "CarvedNames_0"));
            Assert.Contains("\"Deaths\":1", Backup("Deaths"));
            Assert.Equal("{\"Players\":[]}", File.ReadAllText(Saved("Deaths")));
        }

        [Fact]
        public void ConfirmWindowClosesAfterFiveSeconds()
        {
            Run("join Astrid");
            string late = Run("press EventManagerEnabled Delete Events", "wait 5", "press EventManagerEnabled Confirm Delete Events");
            Assert.DoesNotContain("cleared", late);
            Assert.EndsWith("[On] [Delete Events]\n", late);
            Assert.Contains("Events and history cleared.", Run("press EventManagerEnabled Delete Events", "press EventManagerEnabled Confirm Delete Events"));
        }

        [Fact]
        public void ClearIsRefusedForANonAdminPeerAndBacksUpTheFileFirst()
        {
            SavedEvents(1);
            string saved = File.ReadAllText(Saved("Events"));
            Run("join Astrid", "join Bjorn", "as Bjorn");
            // the server answers nothing to a peer that is no admin, and leaves the file alone
            Assert.DoesNotContain("AdminClearResult", Send("Peldevik_AdminClear", 0));
            Assert.Equal(saved, File.ReadAllText(Saved("Events")));
            ZNet.instance.m_adminList.Add("bjorn-host");
            Assert.Contains("[rpc to Bjorn] Peldevik_AdminClearResult: Events and history cleared.", Send("Peldevik_AdminClear", 0));
            Assert.Equal(saved, Backup("Events"));
            Assert.Equal("{\"Events\":[]}", File.ReadAllText(Saved("Events")));
        }

        [Fact]
        public void TurningEventsOffCancelsTheRace()
        {
            Grounds();
            Run("use M_EM_Start_Rune", "use M_EM_Horn", "wait 1");
            // during the countdown: the horn stops, the board says so and the countdown never reaches GO
            Assert.DoesNotContain("race horn sound", Run("set EventManagerEnabled false", "show"));
            Assert.Equal("Event Manager disabled.", Text("M_EM_Scoreboard", "ScoreText"));
            string off = Run("wait 8", "use M_EM_Start_Rune");
            Assert.DoesNotContain("GO!", off);
            Assert.Contains("[Center message] Event Manager disabled.", off);
            // back on, the race is gone and nothing was saved
            Run("set EventManagerEnabled true");
            Assert.Equal("Register at the start rune.", Text("M_EM_Scoreboard", "ScoreText"));
            Assert.False(File.Exists(Saved("Events")));
        }
    }
}
