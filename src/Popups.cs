/*
 * Keeps a short list of timed messages and draws them each IMGUI pass in the lower left corner,
 * newest at the bottom. A message fades out during its last second and is dropped once its expiry
 * time passes. Time is unscaled, so a paused or slowed game still clears messages.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SharedUpgradesFix;

internal class Popups : MonoBehaviour
{
    private static readonly List<KeyValuePair<string, float>> Items = new();
    private static GUIStyle _style = null!, _shadow = null!;
    private static readonly Color Tint = new(0.45f, 0.85f, 1f);

    public static void Show(string text)
    {
        // The expiry is stored as an absolute unscaled time. Example: with PopupSeconds at 4 and
        // the current time at 100, the message expires at 104.
        Items.Add(new KeyValuePair<string, float>(text, Time.unscaledTime + Mathf.Max(1, Plugin.PopupSeconds.Value)));
        while (Items.Count > 5) Items.RemoveAt(0); // never let a burst cover the lower half of the screen
    }

    private void OnGUI()
    {
        if (Items.Count == 0) return;
        var now = Time.unscaledTime;
        Items.RemoveAll(i => i.Value < now);
        // The styles are built inside OnGUI because Unity only allows GUI.skin to be used there.
        // The font scales with screen height, for example 24 pixels at 1080.
        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(Screen.height / 45f), fontStyle = FontStyle.Bold };
            _style.normal.textColor = Tint;
            _shadow = new GUIStyle(_style);
            _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
        }

        var height = _style.fontSize * 1.5f;
        var x = Screen.width * 0.015f;
        var y = Screen.height * 0.78f;
        // Drawing starts at 78% of the screen height and moves up one line per message. The shadow
        // is drawn first, 2 pixels offset, so the tinted text sits on top of it.
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            var fade = Items[i].Value - now;
            var old = GUI.color;
            // Alpha equals the seconds left, clamped to 0-1. Example: 0.5 seconds left draws at
            // half opacity.
            GUI.color = new Color(1, 1, 1, Mathf.Clamp01(fade));
            var rect = new Rect(x, y, Screen.width * 0.5f, height);
            GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), Items[i].Key, _shadow);
            GUI.Label(rect, Items[i].Key, _style);
            GUI.color = old;
            y -= height;
        }
    }
}
