/*
 * Shows the configured server name, colour, font size and visibility on a banner's text object,
 * and on the hanging banner also sets its local position. Every enabled instance sits in a static
 * set, so RefreshAll can reapply the current settings to all of them at once. The text object is
 * looked up in Awake, and again on demand if it was not found.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace EvdaRen;

public class BannerServerText : MonoBehaviour
{
    // Keep settings changes immediate without scanning every scene object.
    private static readonly HashSet<BannerServerText> activeBanners = new HashSet<BannerServerText>();
    private TMP_Text serverNameText;

    private void Awake()
    {
        FindText();
    }

    /// <summary>
    /// Awake has run before OnEnable, so the text lookup is normally done by the time settings are
    /// applied here.
    /// </summary>
    private void OnEnable()
    {
        activeBanners.Add(this);
        ApplySettings();
    }

    private void Start()
    {
        ApplySettings();
    }

    private void OnDisable()
    {
        activeBanners.Remove(this);
    }

    private void FindText()
    {
        TMP_Text[] texts = GetComponentsInChildren<TMP_Text>(true);
        foreach (TMP_Text text in texts)
        {
            // The first text object named ServerName_Text wins, and inactive children are included
            // in the search.
            if (text.name == "ServerName_Text")
            {
                serverNameText = text;
                return;
            }
        }

        // The hanging banner uses a default-named text object instead.
        if (gameObject.name.StartsWith("M_EM_Hanging_Banner"))
        {
            foreach (TMP_Text text in texts)
            {
                if (text.name != "Text (TMP)") continue;
                serverNameText = text;
                return;
            }
        }
        // Reached only when neither name matched; serverNameText stays null, so ApplySettings will
        // search again.
        EvdaRen.ModLogger?.LogWarning($"[EvdaRen] ServerName_Text not found on {gameObject.name}.");
    }

    public void ApplySettings()
    {
        if (serverNameText == null)
        {
            FindText();
        }

        // A null ShowServerName means the config entries are not bound yet, so nothing is changed.
        if (serverNameText == null || EvdaRen.ShowServerName == null) return;

        serverNameText.enabled = EvdaRen.ShowServerName.Value;
        serverNameText.text = EvdaRen.ServerNameText.Value;
        serverNameText.fontSize = EvdaRen.ServerNameFontSize.Value;

        // An unparseable colour string leaves the current text colour as it is.
        if (ColorUtility.TryParseHtmlString(EvdaRen.ServerNameColor.Value, out Color color))
        {
            serverNameText.color = color;
        }

        if (gameObject.name.StartsWith("M_EM_Hanging_Banner"))
        {
            serverNameText.transform.localPosition = new Vector3(
                EvdaRen.ServerNamePosX.Value,
                EvdaRen.ServerNamePosY.Value,
                EvdaRen.ServerNamePosZ.Value);
        }
    }

    public static void RefreshAll()
    {
        foreach (BannerServerText banner in activeBanners)
        {
            if (banner != null)
            {
                banner.ApplySettings();
            }
        }
    }
}
