/*
 * Runs a world-space board that lays out race times, optional racer deaths and saved event history
 * as TextMeshPro columns, plus admin-only physical buttons for browsing that history. Awake clones
 * the prefab's one text object into every other label and measures its rectangle, then
 * ConfigureButtons and Layout divide that space; both must run before any text is set. Update
 * re-runs Layout whenever the death toggle or the preview flag changes, and replays the last
 * stored payload. Button presses reach the manager instance through ScoreboardHistoryButton, while
 * RelicRegistration is a separate record of settings for a buildable piece.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Jotunn.Configs;
using UnityEngine;
namespace EvdaRen
{
    public class RaceScoreboard : MonoBehaviour
    {
        private TMP_Text scoreText;
        private TMP_Text deathText;
        private TMP_Text historyText;
        private TMP_Text selectionText;
        private TMP_Text raceHeading;
        private TMP_Text deathHeading;
        private TMP_Text historyHeading;
        private string boardPayload = "";
        private readonly List<TMP_Text> buttonCaptions = new List<TMP_Text>();
        private bool previewWasEnabled;
        private bool splitLayout;
        /// <summary>
        /// Board-local limits of the usable text area, taken once from the prefab text rect minus
        /// its margins; bottom is later raised above the buttons.
        /// </summary>
        private float left, right, top, bottom, textZ, baseFont;
        private Material letteringMaterial;

        private void Awake()
        {
            // Prefab assets that are not placed in a loaded scene return here, so only placed
            // boards build labels and register.
            if (!gameObject.scene.IsValid())
                return;
            var textTransform = transform.Find("ScoreText");
            scoreText = textTransform != null ? textTransform.GetComponent<TMP_Text>() : GetComponentInChildren<TMP_Text>(true);
            if (scoreText == null)
                return;
            // If the direct resource path fails, any loaded font asset whose name contains
            // "norsebold" is used instead; with neither, the prefab font stays.
            TMP_FontAsset valheimFont = Resources.Load<TMP_FontAsset>("fonts & materials/valheim_fonts/Valheim-Norsebold");
            if (valheimFont == null)
            {
                foreach (TMP_FontAsset loadedFont in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    if (loadedFont.name.ToLowerInvariant().Contains("norsebold"))
                    {
                        valheimFont = loadedFont;
                        break;
                    }
            }
            if (valheimFont != null)
                scoreText.font = valheimFont;
            // A private copy of the material is edited so that turning off glow, bevel and
            // underlay does not change every other text sharing the font; OnDestroy releases it.
            letteringMaterial = new Material(scoreText.font.material);
            letteringMaterial.DisableKeyword("GLOW_ON");
            letteringMaterial.DisableKeyword("BEVEL_ON");
            letteringMaterial.DisableKeyword("UNDERLAY_ON");
            if (letteringMaterial.HasProperty("_FaceColor"))
                letteringMaterial.SetColor("_FaceColor", Color.white);
            if (letteringMaterial.HasProperty("_GlowPower"))
                letteringMaterial.SetFloat("_GlowPower", 0f);
            if (letteringMaterial.HasProperty("_OutlineWidth"))
                letteringMaterial.SetFloat("_OutlineWidth", 0f);
            if (letteringMaterial.HasProperty("_FaceDilate"))
                letteringMaterial.SetFloat("_FaceDilate", 0f);
            scoreText.fontSharedMaterial = letteringMaterial;
            scoreText.color = new Color(1f, 0.94f, 0.83f, 1f);
            scoreText.fontStyle = FontStyles.Normal;
            RectTransform textRect = scoreText.rectTransform;
            Vector4 margin = scoreText.margin;
            left = textRect.localPosition.x + textRect.rect.xMin + margin.x;
            right = textRect.localPosition.x + textRect.rect.xMax - margin.z;
            top = textRect.localPosition.y + textRect.rect.yMax - margin.y;
            bottom = textRect.localPosition.y + textRect.rect.yMin + margin.w;
            textZ = textRect.localPosition.z;
            // Every size on the board derives from this, for example a prefab size of 2 gives 6,
            // body text 5.1 and a starting title size of 7.1.
            baseFont = scoreText.fontSize * 3f;
            deathText = NewText("RaceDeathText");
            historyText = NewText("EventHistoryText");
            selectionText = NewText("EventHistorySelection");
            raceHeading = NewText("CurrentRaceHeading");
            deathHeading = NewText("RaceDeathsHeading");
            historyHeading = NewText("EventHistoryHeading");
            // ConfigureButtons must come before Layout because it raises bottom, which every
            // column height in Layout depends on.
            ConfigureButtons();
            Layout();
            historyText.text = "No completed events yet.";
            selectionText.text = "No saved events";
        }
        private TMP_Text NewText(string name)
        {
            // Each clone inherits the font, material and color already applied to scoreText, so
            // the other labels need no separate styling.
            GameObject clone = Instantiate(scoreText.gameObject, scoreText.transform.parent);
            clone.name = name;
            TMP_Text text = clone.GetComponent<TMP_Text>();
            text.text = "";
            return text;
        }
        private void ConfigureButtons()
        {
            AttachButton("Up", -1, "Previous Event", "PREVIOUS");
            AttachButton("Down", 1, "Next Event", "NEXT");
            AttachButton("Enter", 0, "Show Event", "SHOW EVENT");

            // Measured prefab colliders, not visual button models, define the boundary.
            float lowestButton = bottom;
            // Example: with bottom at -1.5 and a collider top at -1.0, bottom becomes -0.70, so
            // the lists stop 0.30 above the highest button.
            foreach (string buttonName in new[] { "Up", "Down", "Enter" })
            {
                Transform button = transform.Find(buttonName);
                if (button != null)
                    lowestButton = Mathf.Max(lowestButton, ButtonBounds(button).max.y + 0.30f);
            }
            bottom = lowestButton;
        }
        private Bounds ButtonBounds(Transform button)
        {
            // Without a BoxCollider, a fixed 0.4 by 0.4 by 0.1 box around the button's position
            // stands in for its footprint.
            BoxCollider collider = button.GetComponent<BoxCollider>();
            if (collider == null)
                return new Bounds(transform.InverseTransformPoint(button.position), new Vector3(0.4f, 0.4f, 0.1f));
            Bounds bounds = new Bounds(transform.InverseTransformPoint(button.TransformPoint(collider.center)), Vector3.zero);
            // All eight corners are taken into board space, so a rotated or scaled button still
            // gets correct axis-aligned bounds.
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 corner = collider.center + Vector3.Scale(collider.size * 0.5f, new Vector3(x, y, z));
                        bounds.Encapsulate(transform.InverseTransformPoint(button.TransformPoint(corner)));
                    }
            return bounds;
        }
        private void AttachButton(string name, int direction, string label, string caption)
        {
            Transform button = transform.Find(name);
            // Buttons without a collider cannot be pressed, so they get neither the component nor
            // a caption.
            if (button == null || button.GetComponent<Collider>() == null)
                return;
            // NameToLayer returns -1 when the layer is missing, in which case the button keeps its
            // own layer.
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer >= 0)
                button.gameObject.layer = pieceLayer;
            // An existing component is reused, so running this again does not stack a second
            // handler.
            ScoreboardHistoryButton component = button.GetComponent<ScoreboardHistoryButton>()
                ?? button.gameObject.AddComponent<ScoreboardHistoryButton>();
            component.Direction = direction;
            component.Label = label;

            // Use the physical pressure-pad footprint, not the visual model.
            // The captions sit directly underneath each button.
            Bounds bounds = ButtonBounds(button);
            // The caption is 0.06 wider than the collider but at least 0.15 wide, and it spans
            // 0.25 downward starting 0.04 below the collider's bottom edge.
            float width = Mathf.Max(0.15f, bounds.size.x + 0.06f);
            float center = bounds.center.x;
            float captionTop = bounds.min.y - 0.04f;
            TMP_Text text = NewText("HistoryLabel_" + name);
            SetRegion(text, center - width / 2f, center + width / 2f, captionTop, captionTop - 0.25f,
                TextAlignmentOptions.Center);
            text.enableAutoSizing = false;
            text.fontSize = baseFont * 0.85f;
            text.fontStyle = FontStyles.Normal;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.text = caption;
            buttonCaptions.Add(text);
        }
        /// <summary>
        /// Arguments are top then bottom; because the pivot is centered, the midpoint becomes
        /// localPosition, and sizes are floored at 0.1 by 0.08 so an inverted span still gives a
        /// visible rect.
        /// </summary>
        private void SetRegion(TMP_Text text, float xMin, float xMax, float yMax, float yMin,
            TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft)
        {
            RectTransform rect = text.rectTransform;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Mathf.Max(0.1f, xMax - xMin), Mathf.Max(0.08f, yMax - yMin));
            // The label is placed 0.01 off the original text plane along z, so it does not sit
            // exactly in that plane.
            rect.localPosition = new Vector3((xMin + xMax) / 2f, (yMax + yMin) / 2f, textZ - 0.01f);
            text.margin = Vector4.zero;
            text.richText = true;
            text.alignment = alignment;
            text.enableAutoSizing = false;
            text.fontSize = baseFont * 0.85f;
            text.overflowMode = TextOverflowModes.Truncate;
        }
        private void Layout()
        {
            if (scoreText == null)
                return;
            // splitLayout is only assigned here, and Update compares against it to spot a toggle
            // change.
            splitLayout = DeathTracker.ShowRaceDeaths != null && DeathTracker.ShowRaceDeaths.Value;
            float width = right - left;
            float gutter = width * 0.015f;
            // Columns break at 38% and 76% of the width. Example: left -2 and right 2 give width
            // 4, gutter 0.06, breaks at -0.48 and 1.04; the race column ends at -0.60 when split
            // and at 0.92 when not.
            float firstRight = left + width * 0.38f;
            float secondRight = left + width * 0.76f;
            float raceRight = splitLayout ? firstRight - gutter : secondRight - gutter;
            // Header height is 16% of the area's height, clamped to 0.18 to 0.4; a height of 2
            // gives 0.32.
            float headerHeight = Mathf.Clamp((top - bottom) * 0.16f, 0.18f, 0.4f);
            float listTop = top - headerHeight - 0.04f;
            SetRegion(raceHeading, left, raceRight - gutter, top, top - headerHeight, TextAlignmentOptions.TopLeft);
            SetRegion(deathHeading, firstRight, secondRight - gutter, top, top - headerHeight, TextAlignmentOptions.TopLeft);
            SetRegion(historyHeading, secondRight, right, top, top - headerHeight, TextAlignmentOptions.TopLeft);
            raceHeading.text = "<u>CURRENT RACE</u>";
            deathHeading.text = "<u>RACE DEATHS</u>";
            historyHeading.text = "<u>EVENT HISTORY</u>";
            float titleSize = baseFont * 0.85f + 2f;
            foreach (TMP_Text heading in new[] { raceHeading, deathHeading, historyHeading })
            {
                heading.enableAutoSizing = false;
                heading.textWrappingMode = TextWrappingModes.NoWrap;
                heading.fontSize = baseFont * 0.85f + 2f;
                // Each heading's unwrapped size sets a scale factor that never enlarges; the
                // smallest result, with 4% slack, becomes the shared size, so all three headings
                // match and fit their width and the header height.
                Vector2 preferred = heading.GetPreferredValues(heading.text, float.PositiveInfinity, float.PositiveInfinity);
                float fit = Mathf.Min(1f, heading.rectTransform.rect.width / Mathf.Max(0.01f, preferred.x));
                fit = Mathf.Min(fit, headerHeight / Mathf.Max(0.01f, preferred.y));
                titleSize = Mathf.Min(titleSize, heading.fontSize * fit * 0.96f);
            }
            foreach (TMP_Text heading in new[] { raceHeading, deathHeading, historyHeading })
                heading.fontSize = titleSize;
            deathHeading.gameObject.SetActive(splitLayout);
            SetRegion(scoreText, left, raceRight - gutter, listTop, bottom);
            SetRegion(deathText, firstRight, secondRight - gutter, listTop, bottom);
            SetRegion(historyText, secondRight, right, listTop, bottom);
            SetRegion(selectionText, secondRight, right, bottom - 0.04f, bottom - 0.23f, TextAlignmentOptions.Center);
            // Both lists auto-size between 8% and 80% of the title size without wrapping, so a
            // long roster shrinks to fit instead of spilling past bottom.
            ConfigureFittingList(scoreText, titleSize);
            ConfigureFittingList(deathText, titleSize);
            historyText.enableAutoSizing = false;
            historyText.fontSize = titleSize * 0.65f;
            historyText.textWrappingMode = TextWrappingModes.Normal;
            selectionText.enableAutoSizing = true;
            selectionText.fontSizeMax = titleSize * 0.65f;
            selectionText.fontSizeMin = titleSize * 0.3f;
            selectionText.textWrappingMode = TextWrappingModes.NoWrap;
            foreach (TMP_Text caption in buttonCaptions)
            {
                caption.enableAutoSizing = true;
                caption.fontSizeMax = titleSize * 0.7f;
                caption.fontSizeMin = titleSize * 0.3f;
                caption.textWrappingMode = TextWrappingModes.NoWrap;
                caption.overflowMode = TextOverflowModes.Overflow;
            }
            deathText.gameObject.SetActive(splitLayout);
        }

        private static void ConfigureFittingList(TMP_Text text, float titleSize)
        {
            text.enableAutoSizing = true;
            text.fontSizeMax = titleSize * 0.8f;
            text.fontSizeMin = titleSize * 0.08f;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Truncate;
        }
        private void OnEnable()
        {
            // If Instance is still null when this runs, the null-conditional skips registration,
            // and Start tries again.
            if (gameObject.scene.IsValid())
                PeldevikTriathlonManager.Instance?.RegisterLocalBoard(this);
        }
        private void Start()
        {
            if (gameObject.scene.IsValid())
                PeldevikTriathlonManager.Instance?.RegisterLocalBoard(this);
        }
        private void OnDisable()
        {
            PeldevikTriathlonManager.Instance?.UnregisterLocalBoard(this);
        }
        private void OnDestroy()
        {
            if (letteringMaterial != null) Destroy(letteringMaterial);
        }
        private void Update()
        {
            bool showDeaths = DeathTracker.ShowRaceDeaths != null && DeathTracker.ShowRaceDeaths.Value;
            bool preview = PeldevikTriathlonManager.PreviewEventBoard?.Value ?? false;
            // previewWasEnabled is updated here, while splitLayout is updated inside Layout.
            // Re-applying boardPayload is needed because SetBoardText switches between sample and
            // real content based on the preview flag.
            if (scoreText != null && (showDeaths != splitLayout || preview != previewWasEnabled))
            {
                previewWasEnabled = preview;
                Layout();
                SetBoardText(boardPayload);
            }
        }
        private static string Body(string text)
        {
            // Drops everything through the first newline and any blank lines after it, so "RACE
            // DEATHS\n\nWaiting for racers..." becomes "Waiting for racers...", and text without a
            // newline becomes empty.
            int separator = text.IndexOf('\n');
            return separator < 0 ? "" : text.Substring(separator + 1).TrimStart('\n');
        }
        public void SetBoardText(string text)
        {
            // The payload is stored before the null check so a later layout change can replay it.
            boardPayload = text ?? "";
            if (scoreText == null)
                return;
            // Preview shows fixed sample rows instead of the stored payload, which stays untouched
            // for when preview ends.
            if (FeatureSwitches.EventEnabled && (PeldevikTriathlonManager.PreviewEventBoard?.Value ?? false))
            {
                string[] names = { "Halvard", "Bjorn", "Freya", "Ragnar", "Eirik", "Sigrid", "Knut", "Thorstein", "Gunnarsdottir", "LongPlayerName20Chars" };
                string times = "", deaths = "";
                for (int i = 0; i < names.Length; i++)
                {
                    // Names over 14 characters are cut to 13 plus an ellipsis, so a 21-character
                    // name shows as 14 characters.
                    string name = names[i].Length > 14 ? names[i].Substring(0, 13) + "…" : names[i];
                    // Times climb by 16.7 seconds per row: row 1 shows 02:15.40 and row 2 shows
                    // 02:32.10; death counts cycle 0 to 3.
                    times += "\n" + (i + 1) + ". " + name + "  " + TimeSpan.FromSeconds(135.4 + i * 16.7).ToString(@"mm\:ss\.ff");
                    deaths += "\n" + name + "  " + (i % 4);
                }
                scoreText.text = times.TrimStart('\n');
                if (deathText != null) deathText.text = deaths.TrimStart('\n');
                return;
            }
            // The unit separator splits race text from death text into at most two parts, so the
            // death part may contain separators itself; only the race part loses its heading
            // prefix, while the death part loses its first line through Body.
            string[] parts = boardPayload.Split(new[] { '\u001F' }, 2);
            string race = parts[0].Replace("PELDEVIK EVENT GROUNDS\n\n", "");
            scoreText.text = race;
            if (deathText != null)
                deathText.text = Body(parts.Length > 1 ? parts[1] : "RACE DEATHS\n\nWaiting for racers...");
        }
        public void SetHistoryText(string text, string selection)
        {
            if (historyText != null)
            {
                // A null text falls back to a default whose heading line Body removes; the
                // highlighted-row markup is swapped for a gold arrow and bold text.
                string body = (text ?? "EVENT HISTORY\n\nNo completed events yet.")
                    .Replace("<mark=#FFD54F66><color=#FFFFFF><b> > ", "<color=#D6AD61>> </color><b>")
                    .Replace(" </b></color></mark>", "</b>");
                historyText.text = Body(body);
            }
            if (selectionText != null)
                selectionText.text = selection ?? "";
        }
    }
    /// <summary>
    /// Plain holder of the settings used to register one buildable piece; Comfort defaults to 0
    /// when omitted.
    /// </summary>
    public class RelicRegistration
    {
        public string PrefabName;
        public string DisplayName;
        public RequirementConfig[] Requirements;
        public string Description;
        public int Comfort;
        public RelicRegistration(string prefab, string display, RequirementConfig[] reqs, string desc, int comfort = 0)
        {
            PrefabName = prefab;
            DisplayName = display;
            Requirements = reqs;
            Description = desc;
            Comfort = comfort;
        }
    }
    /// <summary>
    /// Direction -1 and 1 step through saved events and 0 shows the selected one; AttachButton sets
    /// both fields.
    /// </summary>
    public class ScoreboardHistoryButton : MonoBehaviour, Hoverable, Interactable
    {
        internal int Direction;
        internal string Label;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held interactions and non-player users are ignored, as is every press while the
            // manager instance is missing.
            if (hold || !(user is Player player) || PeldevikTriathlonManager.Instance == null)
                return false;
            if (!PeldevikTriathlonManager.Instance.IsConfiguredAdmin(player))
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Only configured race admins can select event history.");
                return false;
            }
            PeldevikTriathlonManager.Instance.RequestHistorySelection(player, Direction);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public string GetHoverName() => Label ?? "Event History";
        public float GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            // The hover text asks the same admin check for the local player, so non-admins see the
            // restriction before pressing.
            if (PeldevikTriathlonManager.Instance == null || !PeldevikTriathlonManager.Instance.IsConfiguredAdmin(Player.m_localPlayer))
                return GetHoverName() + "\nRace admins only";
            return GetHoverName() + "\n[<color=yellow><b>E</b></color>] " + (Direction == 0 ? "Show selected event" : "Browse saved events");
        }
    }
}
