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
            Assert.Contains("built M_EM_Scoreboard(Clone)", Run("join Astrid", "build M_EM_Scoreboard 0 0"));
            Assert.Contains("No saved events", Run("show M_EM_Scoreboard"));
        }
    }
}
