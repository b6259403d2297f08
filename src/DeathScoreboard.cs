/*
 * Turns a stone's single text surface into a death leaderboard with a lightning effect. Awake
 * clones the surface text into three free-text columns, a blue overlay for each, and 30 cells of
 * rank, name, count and blue name laid out as three columns of ten rows; it also adds two
 * separator bars. The materials it creates are freed in OnDestroy. Boards register with
 * DeathTracker while enabled. SetBoardText shows free text, SetRows shows a page of entries, and
 * Strike plays a one-off lightning burst.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using TMPro;

namespace EvdaRen;

public class DeathScoreboard : MonoBehaviour
{
    /// <summary>
    /// Free-text columns used only by SetBoardText; glowColumns are their blue counterparts at the
    /// same positions.
    /// </summary>
    private readonly TMP_Text[] columns = new TMP_Text[3];
    private readonly TMP_Text[] glowColumns = new TMP_Text[3];
    /// <summary>
    /// Materials created here and destroyed in OnDestroy; there are at most two, because
    /// carvedMaterial and blueMaterial are reused once made.
    /// </summary>
    private readonly List<Material> materials = new List<Material>();
    /// <summary>
    /// Per-entry cells indexed by position on the page, where i / 10 is the column and i % 10 is
    /// the row.
    /// </summary>
    private readonly TMP_Text[] rankCells = new TMP_Text[DeathStoneLayout.PageSize];
    private readonly TMP_Text[] nameCells = new TMP_Text[DeathStoneLayout.PageSize];
    private readonly TMP_Text[] countCells = new TMP_Text[DeathStoneLayout.PageSize];
    private readonly TMP_Text[] blueNameCells = new TMP_Text[DeathStoneLayout.PageSize];
    private Material separatorMaterial;
    private TMP_Text scoreText;
    /// <summary>
    /// Font materials shared by all carved and all blue texts, each created by the first MakeText
    /// call of its kind.
    /// </summary>
    private Material carvedMaterial;
    private Material blueMaterial;

    private void Awake()
    {
        // An invalid scene means this is a prefab asset rather than a placed object, so nothing is
        // built.
        if (!gameObject.scene.IsValid()) return;
        Transform surface = transform.Find("ScoreText");
        // Falls back to the first TMP_Text anywhere below, inactive ones included.
        scoreText = surface != null ? surface.GetComponent<TMP_Text>() : GetComponentInChildren<TMP_Text>(true);
        if (scoreText == null) return;
        TMP_FontAsset norsebold = Resources.Load<TMP_FontAsset>("fonts & materials/valheim_fonts/Valheim-Norsebold");
        if (norsebold == null)
        {
            // If the resource path does not load, any loaded font whose name contains norsebold is
            // used.
            foreach (TMP_FontAsset candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (candidate.name.ToLowerInvariant().Contains("norsebold"))
                    { norsebold = candidate; break; }
        }
        if (norsebold != null) scoreText.font = norsebold;
        RectTransform baseRect = scoreText.rectTransform;
        Vector4 margin = scoreText.margin;
        // The writable area in the parent's local space is the rect's edges offset by its local
        // position and shrunk by the TMP margins (x left, y top, z right, w bottom).
        float left = baseRect.localPosition.x + baseRect.rect.xMin + margin.x, right = baseRect.localPosition.x + baseRect.rect.xMax - margin.z;
        float top = baseRect.localPosition.y + baseRect.rect.yMax - margin.y, bottom = baseRect.localPosition.y + baseRect.rect.yMin + margin.w;
        // Clearing the source text leaves it as an empty template; the clones copy it and carry
        // all the content.
        float columnWidth = (right - left) / 3f; float font = scoreText.fontSize; scoreText.text = "";
        // Each column text is inset by 2.5% of the column width and takes 95% of it; with left 0
        // and columnWidth 1, column 2 starts at 2.025 and is 0.95 wide.
        for (int c = 0; c < 3; c++) { columns[c] = MakeText("CarvedNames_" + c, left + c * columnWidth + columnWidth * .025f, columnWidth * .95f, top, bottom, font, false); glowColumns[c] = MakeText("BlueNames_" + c, left + c * columnWidth + columnWidth * .025f, columnWidth * .95f, top, bottom, font, true); }
        // Ten rows per column fill the height, matching PageSize 30 over three columns.
        float rowHeight = (top - bottom) / 10f;
        for (int i = 0; i < DeathStoneLayout.PageSize; i++)
        {
            // Entries run down each column first, so i 23 lands in column 2, row 3.
            int column = i / 10, row = i % 10;
            float x = left + column * columnWidth + columnWidth * .025f, y = top - row * rowHeight, width = columnWidth * .95f;
            // Within a cell width the rank takes 0 to 13%, the name 15 to 76% and the count 80 to
            // 99%, right aligned; the blue name covers exactly the same span as the carved one.
            rankCells[i] = MakeCell("DeathRank_" + i, x, width * .13f, y, rowHeight, font, false);
            nameCells[i] = MakeCell("DeathName_" + i, x + width * .15f, width * .61f, y, rowHeight, font, false);
            countCells[i] = MakeCell("DeathCount_" + i, x + width * .80f, width * .19f, y, rowHeight, font, false);
            blueNameCells[i] = MakeCell("BlueDeathName_" + i, x + width * .15f, width * .61f, y, rowHeight, font, true);
            countCells[i].alignment = TextAlignmentOptions.MidlineRight;
        }
        // Cells start hidden, so free-text mode is the default until SetRows runs.
        ShowCells(false);
        // Separators need a plain colour shader; if neither shader is found, they are omitted.
        Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
        if (shader != null)
        {
            separatorMaterial = new Material(shader) { color = new Color(.16f, .17f, .18f) };
            for (int separator = 1; separator < 3; separator++)
            {
                GameObject line = GameObject.CreatePrimitive(PrimitiveType.Cube);
                line.name = "CarvedColumnSeparator_" + separator;
                // The collider is removed so the thin bar does not take part in physics.
                Destroy(line.GetComponent<Collider>());
                line.transform.SetParent(scoreText.transform.parent, false);
                // Bars sit on the column boundaries, centred vertically and spanning the full
                // height, slightly toward negative local z from the text surface.
                line.transform.localPosition = new Vector3(left + columnWidth * separator, (top + bottom) / 2f, baseRect.localPosition.z - .018f);
                line.transform.localScale = new Vector3(.018f, top - bottom, .003f);
                line.GetComponent<Renderer>().sharedMaterial = separatorMaterial;
            }
        }
    }

    /// <summary>
    /// Clones the surface text so the copy keeps its components and parent, then resets it to a
    /// rectangle whose left edge is left, with the given width and vertical span.
    /// </summary>
    private TMP_Text MakeText(string name, float left, float width, float top, float bottom, float font, bool glow)
    {
        GameObject copy = Instantiate(scoreText.gameObject, scoreText.transform.parent);
        copy.name = name;
        TMP_Text text = copy.GetComponent<TMP_Text>();
        text.text = ""; text.margin = Vector4.zero; text.alignment = TextAlignmentOptions.TopLeft;
        text.enableAutoSizing = false; text.fontSize = font; text.fontStyle = FontStyles.UpperCase;
        text.richText = true; text.textWrappingMode = TextWrappingModes.NoWrap; text.overflowMode = TextOverflowModes.Truncate;
        text.lineSpacing = 0f;
        RectTransform rect = text.rectTransform;
        // Height is floored at 0.1, so a degenerate span still yields a usable rect.
        rect.pivot = new Vector2(.5f, .5f); rect.sizeDelta = new Vector2(width, Mathf.Max(.1f, top - bottom));
        // Blue layers sit 0.002 further along negative local z than carved ones, so the two layers
        // never share a depth.
        rect.localPosition = new Vector3(left + width / 2f, (top + bottom) / 2f, scoreText.rectTransform.localPosition.z - (glow ? .012f : .01f));
        text.color = glow ? new Color(.15f, .65f, 1f) : new Color(.12f, .13f, .14f);
        // After the first text of each kind, later texts reuse its material and skip all the setup
        // below.
        if (!glow && carvedMaterial != null) { text.fontSharedMaterial = carvedMaterial; return text; }
        if (glow && blueMaterial != null) { text.fontSharedMaterial = blueMaterial; return text; }
        // Copies the current font's material so the changes below do not affect other texts using
        // that font.
        Material material = new Material(scoreText.font.material);
        Shader distanceField = Shader.Find("TextMeshPro/Distance Field");
        if (distanceField != null) material.shader = distanceField;
        if (glow) blueMaterial = material; else carvedMaterial = material;
        materials.Add(material);
        text.fontSharedMaterial = material;
        // Keep the face colour white so text.color controls the carved and glowing tone.
        material.SetColor("_FaceColor", Color.white);
        Set(material, "_FaceDilate", 0f);
        // Blue text uses glow with no underlay.
        if (glow)
        {
            material.DisableKeyword("UNDERLAY_ON");
            material.EnableKeyword("GLOW_ON");
            Set(material, "_GlowPower", .65f);
            Set(material, "_GlowOuter", .35f);
            if (material.HasProperty("_GlowColor")) material.SetColor("_GlowColor", new Color(.10f, .50f, 1.50f, 1f));
        }
        else
        {
            // Carved text uses bevel, outline and an offset underlay, with no specular.
            material.DisableKeyword("GLOW_ON");
            material.EnableKeyword("UNDERLAY_ON");
            material.EnableKeyword("BEVEL_ON");
            Set(material, "_Bevel", .20f);
            Set(material, "_BevelWidth", .30f);
            Set(material, "_BevelOffset", -.15f);
            Set(material, "_LightAngle", 3.14f);
            Set(material, "_Ambient", .6f);
            Set(material, "_SpecularPower", 0f);
            Set(material, "_OutlineWidth", .035f);
            if (material.HasProperty("_OutlineColor")) material.SetColor("_OutlineColor", new Color(.34f, .36f, .38f, .7f));
            if (material.HasProperty("_UnderlayColor")) material.SetColor("_UnderlayColor", new Color(.38f, .4f, .42f, .6f));
            Set(material, "_UnderlayOffsetX", -.3f);
            Set(material, "_UnderlayOffsetY", .3f);
            Set(material, "_UnderlaySoftness", .08f);
        }
        return text;
    }

    /// <summary>
    /// Cells auto-size between 0.7 times the base size and twice it for names, or 2.5 times for
    /// rank and count; with base 1, a name is sized 0.7 to 2. Any cell whose object name contains
    /// Name, blue names included, gets the name limit. Rich text is off, so names show literally.
    /// </summary>
    private TMP_Text MakeCell(string name, float x, float width, float top, float height, float font, bool glow)
    {
        TMP_Text cell = MakeText(name, x, width, top, top - height, font, glow);
        cell.alignment = TextAlignmentOptions.MidlineLeft;
        cell.enableAutoSizing = true; cell.fontSizeMax = font * (name.Contains("Name") ? 2f : 2.5f); cell.fontSizeMin = font * .7f; cell.overflowMode = TextOverflowModes.Ellipsis; cell.richText = false;
        return cell;
    }

    private void ShowCells(bool show)
    {
        for (int i = 0; i < DeathStoneLayout.PageSize; i++)
        {
            // Cells are null when Awake stopped early, and showing or hiding is then skipped.
            if (rankCells[i] == null) continue;
            rankCells[i].gameObject.SetActive(show); nameCells[i].gameObject.SetActive(show); countCells[i].gameObject.SetActive(show); blueNameCells[i].gameObject.SetActive(show);
        }
    }

    /// <summary>
    /// Skips properties the shader lacks instead of setting them.
    /// </summary>
    private static void Set(Material mat, string key, float value) { if (mat.HasProperty(key)) mat.SetFloat(key, value); }
    /// <summary>
    /// Only placed boards register; Start repeats the attempt made in OnEnable.
    /// </summary>
    private void OnEnable() { if (gameObject.scene.IsValid()) DeathTracker.Instance?.RegisterBoard(this); }
    private void Start() { if (gameObject.scene.IsValid()) DeathTracker.Instance?.RegisterBoard(this); }
    private void OnDisable() { DeathTracker.Instance?.UnregisterBoard(this); }
    /// <summary>
    /// Frees the font materials this board created, and the separator material if one was made.
    /// </summary>
    private void OnDestroy() { foreach (Material material in materials) Destroy(material); if (separatorMaterial != null) Destroy(separatorMaterial); }

    public void SetBoardText(string text)
    {
        // Null when Awake stopped early.
        if (columns[0] == null) return;
        ShowCells(false);
        foreach (TMP_Text column in columns) column.gameObject.SetActive(true);
        columns[0].text = text;
        // The loop clears only carved columns 1 and 2; the foreach that follows clears and shows
        // all three blue columns.
        for (int i = 1; i < 3; i++) columns[i].text = ""; foreach (TMP_Text column in glowColumns) { column.text = ""; column.gameObject.SetActive(true); }
    }

    /// <summary>
    /// start is the index of the first row on this page, and ranks follow the index, so start 30
    /// labels its first row 31.
    /// </summary>
    internal void SetRows(List<DeathStoneRow> rows, int start, System.Func<long, bool> glowing)
    {
        if (columns[0] == null) return;
        // Rows are shown in per-row cells; the free text columns are hidden.
        foreach (TMP_Text column in columns) column.gameObject.SetActive(false);
        foreach (TMP_Text column in glowColumns) column.gameObject.SetActive(false);
        ShowCells(true);
        for (int i = 0; i < DeathStoneLayout.PageSize; i++)
        {
            // Positions past the end of rows are blanked, so a short last page shows empty cells.
            int index = start + i; bool present = index < rows.Count;
            rankCells[i].text = present ? (index + 1) + "." : "";
            nameCells[i].text = present ? DeathTracker.Clean(rows[index].Name) : "";
            countCells[i].text = present ? rows[index].Deaths.ToString() : "";
            // glowing is called only for rows that are present, with that row's Id.
            bool active = present && glowing(rows[index].Id);
            // A glowing name hides the carved name and shows it in blue
            // at the same font size.
            nameCells[i].alpha = active ? 0f : 1f;
            blueNameCells[i].text = active ? nameCells[i].text : "";
            if (active)
            {
                // Forcing the mesh update runs auto-sizing now, so the carved name's computed size
                // can be copied; the blue cell then keeps that fixed size.
                nameCells[i].ForceMeshUpdate();
                blueNameCells[i].enableAutoSizing = false;
                blueNameCells[i].fontSize = nameCells[i].fontSize;
            }
        }
    }

    /// <summary>
    /// Builds a temporary copy of a lightning effect's particle systems at the board and plays it
    /// once.
    /// </summary>
    internal void Strike()
    {
        if (!gameObject.scene.IsValid()) return;

        // Use the game's lightning effect, falling back to the one held by
        // the incinerator.
        GameObject prefab = PrefabManager.Instance.GetPrefab("lightningAOE");
        // If lightningAOE is not registered, the incinerator prefab's private m_lightingAOEs field
        // is read by reflection instead.
        if (prefab == null)
        {
            GameObject incineratorPrefab = PrefabManager.Instance.GetPrefab("incinerator");
            Incinerator incinerator = incineratorPrefab != null ? incineratorPrefab.GetComponent<Incinerator>() : null;
            if (incinerator != null)
                prefab = AccessTools.Field(typeof(Incinerator), "m_lightingAOEs")?.GetValue(incinerator) as GameObject;
        }
        if (prefab == null) return;
        GameObject bolt = new GameObject("Death stone lightning");
        // The holder stays inactive while the clones are built, so nothing plays or runs before
        // setup is complete.
        bolt.SetActive(false);
        bolt.transform.position = scoreText != null ? scoreText.transform.position : transform.position;
        var particleSystems = new List<ParticleSystem>();

        foreach (var sourceSystem in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Nested particle systems are cloned together with their parent system.
            bool nested = false;
            // Walks up toward the prefab root; a particle system on any ancestor marks this one as
            // nested.
            for (Transform current = sourceSystem.transform.parent; current != null && current != prefab.transform; current = current.parent) {
                if (current.GetComponent<ParticleSystem>() != null) { nested = true; break; }
            }
            if (nested) continue;
            var clone = Object.Instantiate(sourceSystem.gameObject, bolt.transform);
            // The local pose is the source's pose relative to the prefab root, so the layout is
            // reproduced around the bolt's position.
            clone.transform.localPosition = prefab.transform.InverseTransformPoint(sourceSystem.transform.position);
            clone.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * sourceSystem.transform.rotation;
            // Scripts, colliders and audio sources are stripped at once, so the clone only shows
            // particles.
            foreach (var scriptBehaviour in clone.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(scriptBehaviour);
            foreach (var collider in clone.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            foreach (var audio in clone.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(audio);
            foreach (var particleSystem in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                particleSystem.gameObject.SetActive(true);
                // Play once: no play on awake and no looping.
                var main = particleSystem.main; main.playOnAwake = false; main.loop = false;
                particleSystems.Add(particleSystem);
            }
            clone.SetActive(true);
        }

        bolt.SetActive(true);
        // Restart every system from a cleared state.
        foreach (var particleSystem in particleSystems)
        {
            // Stopping with clear before Play makes each system start empty, even if it had
            // already emitted.
            particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            particleSystem.Play(false);
        }
        // The holder and all its clones are removed after six seconds.
        Destroy(bolt, 6f);
    }
}
