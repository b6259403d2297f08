/*
 * Checks, through the World command runner, that a placed hanging banner's text label follows the
 * server-name settings and that its cloth renderer gets sway properties and shares nearby player
 * positions with shaders. Run takes a list of commands and returns their output as text, which the
 * asserts search.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace EvdaRen.Tests
{
    public class BannerTests : World
    {
        [Fact]
        public void BannerShowsTheServerNameAsConfigured()
        {
            Run("join Astrid", "build M_EM_Hanging_Banner 0 0");
            // Before any setting changes, the label shows its defaults: size 23, a gold colour,
            // sitting just below and in front of the pole, reading MY SERVER NAME.
            Assert.Contains("text Text (TMP) [size 23, #E5C16AFF, at (0, -0.873, 0.025)]: MY SERVER NAME", Run("show M_EM_Hanging_Banner"));
            string changed = Run("set ServerNameText Ravens Rest", "set ServerNameFontSize 30", "set ServerNameColor #336699",
                "set ServerNamePosX 0.5", "set ServerNamePosZ 0.1", "show M_EM_Hanging_Banner");
            Assert.Contains("text Text (TMP) [size 30, #336699FF, at (0.5, -0.873, 0.1)]: Ravens Rest", changed);
            // With ShowServerName off, the label drops out of the show output entirely.
            Assert.DoesNotContain("text Text (TMP)", Run("set ShowServerName false", "show M_EM_Hanging_Banner"));
            // a config sync from the server applies the settings to placed banners
            Run("set ShowServerName true");
            TMP_Text text = Host.Placed["M_EM_Hanging_Banner"].GetComponentInChildren<TMP_Text>();
            // Overwriting the text by hand means only the sync can bring the configured name back.
            text.text = "stale";
            Run("sync");
            Assert.Equal("Ravens Rest", text.text);
        }

        [Fact]
        public void ClothSwaysThroughItsBlockAndSharesTheSixteenNearestPlayers()
        {
            // Eighteen players, P00 to P17, are joined, which is two more than the sixteen slots
            // the shader gets.
            Run(Enumerable.Range(0, 18).Select(i => $"join P{i:00}").Append("build M_EM_Hanging_Banner 0 0").ToArray());
            Renderer cloth = Host.Placed["M_EM_Hanging_Banner"].transform.Find("Banner_Cloth").GetComponent<Renderer>();
            // The cloth's property block turns sway on and spans the cloth from a bottom of -2 up
            // to a top of 0.
            Assert.Equal("_ClothEnabled 1, _ClothBottom -2, _ClothTop 0", cloth.PropertyBlocks[0].ToString());
            Assert.Equal(new Vector3(5f, 5f, 3.05f).ToString(), cloth.localBounds.size.ToString());
            // players stand 2 apart along x from x = 2; with the local player far off at x = 100,
            // the two nearest the old spot (x = 4 and 6) are the ones left out
            Host.Players["P00"].transform.position = new Vector3(100f, 0f, -3f);
            Run("wait 0.1");
            Assert.Equal(16, Shader.Globals["_PeldevikClothPlayerCount"]);
            var xs = ((Vector4[])Shader.Globals["_PeldevikClothPlayers"]).Select(p => p.x).ToList();
            // P00 at x = 100 stays in the list, as does P17 at x = 2 + 17 × 2 = 36.
            Assert.Contains(100f, xs);
            Assert.Contains(36f, xs);
            Assert.DoesNotContain(4f, xs);
            Assert.DoesNotContain(6f, xs);
        }
    }
}
