/*
 * The world part of the player's `show`: what the main camera sees nearby, with screen positions
 * (pixels from the bottom left, as the mouse command takes them): world buttons, signs and
 * labels, cards by code and chip stacks by amount.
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
    const float Near = 12f, TableNear = 6f;

    static string Plain(string text) => Host.Plain(text);

    public static string Describe()
    {
        var camera = Camera.main;
        if (camera == null) return "";
        var text = new StringBuilder();
        string? At(Vector3 p)
        {
            var s = camera.WorldToScreenPoint(p);
            return s.z <= 0 || s.x < 0 || s.y < 0 || s.x > Screen.width || s.y > Screen.height ? null
                : string.Create(CultureInfo.InvariantCulture, $"at {s.x:0} {s.y:0}");
        }
        bool Close(Component c, float within) => Vector3.Distance(c.transform.position, camera.transform.position) < within;

        if (Casino.Common.CasinoPlayer.Local is { } me)
        {
            var p = me.transform.position;
            text.Append(string.Create(CultureInfo.InvariantCulture, $"  you: {me.Username} at {p.x:0.0} {p.z:0.0} facing {me.transform.eulerAngles.y:0}\n"));
        }
        foreach (var button in Object.FindObjectsByType<WorldButton>(FindObjectsSortMode.None).Where(b => Close(b, Near)))
            if (At(button.transform.position) is { } at)
                text.Append($"  button \"{(button.Text.Length > 0 ? Plain(button.Text) : button.name)}\"{(button.Usable ? "" : " (unusable)")} {at}\n");
        foreach (var label in Object.FindObjectsByType<TextMeshPro>(FindObjectsSortMode.None).Where(l => Close(l, Near)))
            if (label.enabled && label.text.Length > 0 && label.GetComponentInParent<WorldButton>() == null && At(label.transform.position) is { } at)
                text.Append($"  sign \"{Plain(label.text)}\" {at}\n");
        // Unity's Renderer gives out its MaterialPropertyBlock only as a copy through
        // GetPropertyBlock, and that block cannot list what it holds; the symbol and card names
        // here are read from this stub's PropertyBlock values.
        foreach (var look in Object.FindObjectsByType<Casino.Common.Tables.TableLook>(FindObjectsSortMode.None).Where(l => l.ReelCells.Length > 0 && Close(l, TableNear)))
            text.Append("  reels " + string.Join(" | ", look.ReelCells.Chunk(3).Select(reel => string.Join(" ", reel.Select(cell =>
                cell.PropertyBlock?.Values.OfType<Texture>().FirstOrDefault()?.name ?? "?"))))).Append('\n');
        foreach (var go in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => Close(t, TableNear)).Select(t => t.gameObject))
        {
            if (At(go.transform.position) is not { } at) continue;
            if (go.name == "Card" && go.transform.childCount > 0)
            {
                var faceUp = (go.transform.rotation * Vector3.up).y > 0;
                var face = go.transform.GetChild(0).GetComponent<Renderer>()?.PropertyBlock?.Values.OfType<Texture>().FirstOrDefault()?.name;
                text.Append($"  card {(faceUp && face != null ? face : "(face down)")} {at}\n");
            }
            else if (go.name.StartsWith("Chips ")) text.Append($"  chips {go.name[6..]} {at}\n");
        }
        return text.Length == 0 ? "" : "--- world\n" + text;
    }
}
