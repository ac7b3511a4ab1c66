/*
 * The world part of the player's `show`: what the main camera sees nearby, with screen positions
 * (pixels from the bottom left, as the mouse command takes them).
 */
using System.Globalization;
using System.Text;
using Casino.Client.World.Controls;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Casino.Player;

static class World
{
    const float Near = 12f;

    public static string Describe()
    {
        var camera = Camera.main;
        if (camera == null) return "";
        var text = new StringBuilder();
        string At(Vector3 p)
        {
            var s = camera.WorldToScreenPoint(p);
            return s.z <= 0 || s.x < 0 || s.y < 0 || s.x > Screen.width || s.y > Screen.height ? "off screen"
                : string.Create(CultureInfo.InvariantCulture, $"at {s.x:0} {s.y:0}");
        }
        bool Close(Component c) => Vector3.Distance(c.transform.position, camera.transform.position) < Near;

        if (Casino.Common.CasinoPlayer.Local is { } me)
        {
            var p = me.transform.position;
            text.Append(string.Create(CultureInfo.InvariantCulture, $"  you: {me.Username} at {p.x:0.0} {p.z:0.0} facing {me.transform.eulerAngles.y:0}\n"));
        }
        foreach (var button in Object.FindObjectsByType<WorldButton>(FindObjectsSortMode.None).Where(Close))
            text.Append($"  button \"{button.Text}\"{(button.Usable ? "" : " (unusable)")} {At(button.transform.position)}\n");
        foreach (var label in Object.FindObjectsByType<TextMeshPro>(FindObjectsSortMode.None).Where(Close))
            if (label.enabled && label.text.Length > 0 && label.GetComponentInParent<WorldButton>() == null)
                text.Append($"  sign \"{label.text.Replace("\n", " / ")}\" {At(label.transform.position)}\n");
        return text.Length == 0 ? "" : "--- world\n" + text;
    }
}
