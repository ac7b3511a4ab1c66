/*
 * Dresses a character model from a PlayerStyle by switching renderers on and off and recoloring
 * them. Wear first hides every option of every slot. It then picks one option per slot by taking
 * the style's value modulo the option count and shows the chosen ones, with costume and top flags
 * deciding whether bottoms, shoes and hair appear. Skin, hair and moustaches are painted one flat
 * color through property blocks, and clothes swap in a palette texture from CasinoLook.Current.
 * Choices never index out of range because every lookup wraps by modulo.
 */
using System;
using Casino.Common;
using UnityEngine;

namespace Casino.Client.World
{
    /// <summary>
    /// A character model with replaceable parts: hair, tops, bottoms, shoes and costumes.
    /// Each part is its own renderer, so wearing it out is a few shared meshes rather than a
    /// new model per combination. Body and clothes carry a color map each, one layout shared by
    /// every model, so a palette painted once dresses them all and recolors by swapping a texture.
    /// </summary>
    public sealed class AvatarModel : MonoBehaviour
    {
        /// <summary>Lifts the standing and walking animations until the shoes are on the floor.</summary>
        [Tooltip("Lifts the standing and walking animations until the shoes are on the floor.")]
        public float StandingHeight;

        /// <summary>One thing the wearer chooses: the options of one <see cref="StyleSlot"/>.</summary>
        [Serializable]
        public sealed class Option
        {
            /// <summary>A hat or costume that doesn't fit over hair.</summary>
            [Tooltip("A hat or costume that doesn't fit over hair.")]
            public bool HidesHair;

            /// <summary>Hair that fits under a hat; shown instead of the chosen hair while wearing this.</summary>
            [Tooltip("Hair that fits under a hat; shown instead of the chosen hair while wearing this.")]
            public Renderer HairUnderneath;

            /// <summary>A costume: no separate top, bottom and shoes.</summary>
            [Tooltip("A costume: no separate top, bottom and shoes.")]
            public bool HidesClothes;
            /// <summary>
            /// Renderers switched together when the option is shown or hidden; those with materials
            /// named "Color…" also take the palette.
            /// </summary>
            public Renderer[] Parts = new Renderer[0];
        }

        /// <summary>
        /// Pairs a StyleSlot with its options; Find returns only the first slot of a kind, so later
        /// slots of the same kind are never chosen from, though Wear still hides their options.
        /// </summary>
        [Serializable]
        public sealed class Slot
        {
            public StyleSlot Kind;
            public Option[] Options = new Option[0];
        }

        /// <summary>
        /// An empty array leaves every slot unfound, so every chosen option in Wear is null and
        /// only the skin and moustaches get painted.
        /// </summary>
        public Slot[] Slots = new Slot[0];

        /// <summary>Takes the skin color.</summary>
        [Tooltip("Takes the skin color.")]
        public Renderer Skin;

        /// <summary>Takes the hair color too: moustaches.</summary>
        [Tooltip("Takes the hair color too: moustaches.")]
        public Renderer[] FacialHair = new Renderer[0];

        /// <summary>
        /// Cached IDs of the URP Lit base texture and base color, set through property blocks so no
        /// material instance is created per avatar.
        /// </summary>
        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Indexed by the style's Skin value modulo 6: a value of 7 picks the second tone.
        /// </summary>
        public static readonly Color[] SkinColors =
        {
            new Color(0.98f, 0.80f, 0.67f), new Color(0.93f, 0.69f, 0.52f),
            new Color(0.80f, 0.55f, 0.38f), new Color(0.62f, 0.40f, 0.26f),
            new Color(0.50f, 0.31f, 0.21f), new Color(0.40f, 0.25f, 0.18f),
        };

        /// <summary>
        /// Indexed by the style's HairColor value modulo 8, and shared by hair, hair under hats and
        /// moustaches.
        /// </summary>
        public static readonly Color[] HairColors =
        {
            new Color(0.10f, 0.09f, 0.10f), new Color(0.30f, 0.18f, 0.11f),
            new Color(0.55f, 0.33f, 0.17f), new Color(0.93f, 0.76f, 0.38f),
            new Color(0.80f, 0.32f, 0.12f), new Color(0.78f, 0.78f, 0.80f),
            new Color(0.95f, 0.40f, 0.65f), new Color(0.25f, 0.55f, 0.90f),
        };

        /// <summary>
        /// Null when no slot has that kind, which callers treat as nothing to show.
        /// </summary>
        public Slot Find(StyleSlot kind) =>
            Array.Find(Slots, s => s.Kind == kind);

        /// <summary>How many choices a slot has; colors are fixed per slot.</summary>
        public int ChoicesIn(StyleSlot kind) => kind switch
        {
            StyleSlot.Skin => SkinColors.Length,
            StyleSlot.HairColor => HairColors.Length,
            StyleSlot.TopColor or StyleSlot.BottomColor or StyleSlot.HatColor =>
                CasinoLook.Current != null ? CasinoLook.Current.Palettes.Length : 1,
            _ => Find(kind)?.Options.Length ?? 1,
        };

        /// <summary>Wears a style: every part off, then the chosen ones on with their colors.</summary>
        public void Wear(PlayerStyle style)
        {
            // Every option, not only the chosen one: parts of the previous clothes would
            // otherwise stay on.
            foreach (Slot slot in Slots)
            {
                // Hides all options, including the unchosen ones.
                foreach (Option option in slot.Options)
                {
                    // This also turns off each option's HairUnderneath, so hat hair from the
                    // previous top goes away.
                    Show(option, false);
                }
            }

            // Kept in locals because the top and costume flags decide below which other parts and
            // hair appear.
            Option accessory = Chosen(style, StyleSlot.Extra);
            Option top = Chosen(style, StyleSlot.Top);
            Option costume = Chosen(style, StyleSlot.Hat);
            // A costume flagged HidesClothes is worn without a separate top.
            if (costume != null && costume.HidesClothes)
            {
                top = null;
            }

            Show(Chosen(style, StyleSlot.Face), true);
            Show(accessory, true);
            Show(top, true);
            Show(costume, true);

            // A costume flagged HidesClothes drops bottoms and shoes too.
            if (costume == null || !costume.HidesClothes)
            {
                Show(Chosen(style, StyleSlot.Bottom), true);
                Show(Chosen(style, StyleSlot.Shoes), true);
            }

            // Hair that fits under the hat: the hat fits down on it.
            if (top != null && top.HairUnderneath != null)
            {
                // Only the chosen top's HairUnderneath is consulted; a hat with HairUnderneath
                // shows that instead of the chosen hair, whatever HidesHair says.
                top.HairUnderneath.enabled = true;
            }
            else if ((top == null || !top.HidesHair) && (costume == null || !costume.HidesHair))
            {
                // Without a top or costume, or with ones that leave hair free, the chosen hair is
                // shown.
                Show(Chosen(style, StyleSlot.Hair), true);
            }

            // Modulo wraps any stored value into the table.
            PaintFlat(Skin, SkinColors[style[StyleSlot.Skin] % SkinColors.Length]);

            Color hairColor = HairColors[style[StyleSlot.HairColor] % HairColors.Length];
            foreach (Renderer part in FacialHair)
            {
                PaintFlat(part, hairColor);
            }
            // Hair goes flat in its color, like the moustaches: the shared palette's hair is a
            // gradient, meant for a cap that hides half of it.
            foreach (Option option in Find(StyleSlot.Hair)?.Options ?? new Option[0])
            {
                // Every hair option is painted, not only the chosen one, so switching hair later
                // needs no repaint.
                foreach (Renderer part in option.Parts)
                {
                    PaintFlat(part, hairColor);
                }
            }
            // A hat with hair underneath wears that flat too, or it comes out the palette's color.
            foreach (Option option in Find(StyleSlot.Top)?.Options ?? new Option[0])
            {
                // Runs for every top's HairUnderneath; PaintFlat skips tops that have none.
                PaintFlat(option.HairUnderneath, hairColor);
            }

            // Palettes wrap inside PaintPalette; a bottom hidden by a costume is still recolored,
            // just not visible.
            PaintPalette(top, style[StyleSlot.TopColor]);
            PaintPalette(costume, style[StyleSlot.HatColor]);
            PaintPalette(Chosen(style, StyleSlot.Bottom), style[StyleSlot.BottomColor]);
        }

        private Option Chosen(PlayerStyle style, StyleSlot kind)
        {
            Slot slot = Find(kind);
            // Null for a missing or empty slot; otherwise it wraps, so with 5 options a value of
            // 12 picks option 2.
            return slot == null || slot.Options.Length == 0
                ? null
                : slot.Options[style[kind] % slot.Options.Length];
        }

        /// <summary>A part stays loaded; wearing it out only takes it off the screen.</summary>
        private static void Show(Option option, bool visible)
        {
            // Null means the slot is absent, so there is nothing to toggle.
            if (option == null)
            {
                return;
            }

            foreach (Renderer part in option.Parts)
            {
                part.enabled = visible;
            }

            // Showing never enables HairUnderneath; Wear does that itself only for the chosen top.
            if (!visible && option.HairUnderneath != null)
            {
                option.HairUnderneath.enabled = false;
            }
        }

        /// <summary>One color over the whole part: the body, the hair and the moustaches.</summary>
        private static void PaintFlat(Renderer renderer, Color color)
        {
            if (renderer == null)
            {
                return;
            }

            // A new block replaces any block set before on this renderer; the white texture lets
            // the color alone decide the look.
            var block = new MaterialPropertyBlock();
            block.SetTexture(BaseMap, Texture2D.whiteTexture);
            block.SetColor(BaseColor, color);
            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Recolors a piece by swapping the palette on its "Color" materials; the ones with other
        /// names (buttons, lenses, soles) keep the model's own textures.
        /// </summary>
        private static void PaintPalette(Option option, int palette)
        {
            CasinoLook look = CasinoLook.Current;
            if (option == null || look == null || look.Palettes.Length == 0)
            {
                return;
            }

            foreach (Renderer part in option.Parts)
            {
                // The block is set per material index, so only the matching sub-material changes
                // and the others keep the model's textures.
                for (int m = 0; m < part.sharedMaterials.Length; m++)
                {
                    Material material = part.sharedMaterials[m];
                    // The prefix match is ordinal and case-sensitive: "color" would not match.
                    if (material != null && material.name.StartsWith("Color", StringComparison.Ordinal))
                    {
                        var block = new MaterialPropertyBlock();
                        block.SetTexture(
                            BaseMap,
                            look.Palettes[palette % look.Palettes.Length]);
                        part.SetPropertyBlock(block, m);
                    }
                }
            }
        }
    }
}
