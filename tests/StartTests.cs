/*
 * Checks the plug-in's start-up. Both singletons exist, and Jotunn's PieceManager holds 15 pieces,
 * all in the EvdaRen category. A bad start command prints an error, but the commands after it
 * still run. The config feature switches enable or disable pieces, and a config sync applies them
 * again.
 */
using System.Linq;
using Jotunn.Managers;
using Xunit;

namespace EvdaRen.Tests
{
    public class StartTests : World
    {
        [Fact]
        public void PluginStartsAndItsPiecesStandInTheHammerTab()
        {
            Assert.NotNull(DeathTracker.Instance);
            Assert.NotNull(PeldevikTriathlonManager.Instance);
            Assert.Equal(15, PieceManager.Instance.Pieces.Count);
            Assert.All(PieceManager.Instance.Pieces, p => Assert.Equal("EvdaRen", p.Category));
            // A built scoreboard shows the empty-history text when no events are saved.
            Assert.Contains("built M_EM_Scoreboard(Clone)", Run("join Astrid", "build M_EM_Scoreboard 0 0"));
            Assert.Contains("No saved events", Run("show M_EM_Scoreboard"));
        }

        [Fact]
        public void TheStartReportsABadCommandAndGoesOn()
        {
            // There is no On button for that row, and 99999999999 exceeds the int maximum of
            // 2147483647. Each command should print its own error line.
            string bad = Run("press PreviewEventBoard On", "set DeathSoundRepeats 99999999999");
            Assert.Matches("(?s)> press PreviewEventBoard On\nerror: .*> set DeathSoundRepeats 99999999999\nerror: ", bad);
            // A later command still returns true, so the host kept going after the errors.
            Assert.True(Host.Execute("pieces"));
        }

        [Fact]
        public void PiecesAreEnabledByTheirFeatureSwitch()
        {
            Assert.Contains("EvdaRen  M_EM_Horn  Race Horn  enabled", Run("pieces"));
            // With events off, event pieces are disabled and the gate cannot be built, while the
            // Death Note stays enabled.
            string eventsOff = Run("set EventManagerEnabled false", "pieces", "join Astrid", "build M_EM_Gate");
            Assert.Contains("M_EM_Up  Up  disabled", eventsOff);
            Assert.Contains("M_EM_Death_Scoreboard  Death Note  enabled", eventsOff);
            Assert.Contains("refused: M_EM_Gate is disabled", eventsOff);
            Assert.Contains("M_EM_Death_Scoreboard  Death Note  disabled", Run("set DeathNoteEnabled false", "pieces"));
            // a config sync applies the switches again
            PieceManager.Instance.Pieces.First().Piece.m_enabled = true;
            // A piece switched on by hand is disabled again by the sync.
            Assert.Contains("M_EM_Horn  Race Horn  disabled", Run("sync", "pieces"));
        }
    }
}
