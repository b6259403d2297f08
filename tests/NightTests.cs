/*
 * Checks that glowing pieces switch their emission and lights between day and night. Each test
 * drives the scripted host through World.Run with join, build, night or day and wait commands,
 * then matches the printed show dump of lights, materials and property blocks. Every switch is
 * followed by a wait of 1.1 before the dump, so the pieces have picked up the change. The gate
 * test also checks a placement ghost and a game that is not the server.
 */
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace EvdaRen.Tests
{
    public class NightTests : World
    {
        [Fact]
        public void SignsAndRunesGlowOnlyAtNight()
        {
            Run("join Astrid", "build M_EM_Danger_Troll 0 0", "build M_EM_Start_Rune 4 0");
            string day = Run("show M_EM_Danger_Troll", "show M_EM_Start_Rune");
            // By day the sign's property block holds black emission at intensity 0.
            Assert.Contains("block _EmissionColor #000000FF, _EmissionIntensity 0", day);
            // The rune's material keeps its blue emission colour while the block overrides it with
            // black, so the block alone decides the glow.
            Assert.Contains("material Start emission #4DA6FFFF; block _EmissionColor #000000FF", day);
            string night = Run("night", "wait 1.1", "show M_EM_Danger_Troll", "show M_EM_Start_Rune");
            // At night the block carries the red colour at intensity 2.
            Assert.Contains("block _EmissionColor #FF4D4DFF, _EmissionIntensity 2", night);
            Assert.Contains("block _EmissionColor #4DA6FFFF", night);
        }

        [Fact]
        public void GateLightsFollowTheNightFlagAndTheGhostStaysDark()
        {
            Run("join Astrid", "build M_EM_Gate 0 0");
            Assert.Contains("light Lamp off, intensity 3\n  flare off\n  renderer bulb material Bulb emission #FFD27FFF; block _EmissionColor #000000FF", Run("show M_EM_Gate"));
            // An unplaced copy set as the player's placement ghost must stay dark even after night
            // falls.
            GameObject ghost = Object.Instantiate(PrefabManager.Instance.GetPrefab("M_EM_Gate"));
            Host.Players["Astrid"].m_placementGhost = ghost;
            Assert.Contains("light Lamp on, intensity 3\n  flare on\n  renderer bulb material Bulb emission #FFD27FFF; block _EmissionColor #FFD27FFF", Run("night", "wait 1.1", "show M_EM_Gate"));
            Assert.False(ghost.GetComponentInChildren<Light>(true).gameObject.activeSelf);
            // a game that does not own the gate follows the flag in its ZDO, not its own clock
            ZNet.instance.m_isServer = false;
            // Switching to day leaves the lamp on here, because the flag saved in the ZDO still
            // says night.
            Assert.Contains("light Lamp on", Run("day", "wait 1.1", "show M_EM_Gate"));
            // Clearing the ZDO flag by hand is what turns the lamp off on the next check.
            Host.Placed["M_EM_Gate"].GetComponent<ZNetView>().GetZDO().Set("PeldevikGateNight", false);
            Assert.Contains("light Lamp off", Run("wait 1.1", "show M_EM_Gate"));
        }

        [Fact]
        public void DeathNoteLightGlowsOnlyAtNight()
        {
            Run("join Astrid", "build M_EM_Death_Scoreboard 0 0");
            Assert.Contains("renderer NightLight material Death_Glow emission #3399FFFF; block _EmissionColor #000000FF", Run("show M_EM_Death_Scoreboard"));
            // The night colour in the block matches the material's blue, and day puts it back to
            // black.
            Assert.Contains("NightLight material Death_Glow emission #3399FFFF; block _EmissionColor #3399FFFF", Run("night", "wait 1.1", "show M_EM_Death_Scoreboard"));
            Assert.Contains("Death_Glow emission #3399FFFF; block _EmissionColor #000000FF", Run("day", "wait 1.1", "show M_EM_Death_Scoreboard"));
        }
    }
}
