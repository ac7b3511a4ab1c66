/*
 * A ScriptableObject asset that gathers a casino's art and sound, loaded once from Resources as
 * "CasinoLook" and shared through Current. Cards and slot symbols are looked up by name in arrays
 * of NamedTexture; AvatarModel reads Palettes, and CasinoAudio reads Music, Ambience and the sound
 * arrays. A null asset leaves callers without art, and each of them checks for that.
 */
using System;
using TMPro;
using UnityEngine;

namespace Casino.Client.World
{
    /// <summary>
    /// Everything a casino is dressed with — the cards' artwork, the chips, the materials of the
    /// buttons and of the things to touch, the default font, the sounds — collected in one place,
    /// so a nicer set of art replaces all of it by swapping one asset. Cards and slot symbols are
    /// found by their names.
    /// </summary>
    public sealed class CasinoLook : ScriptableObject
    {
        /// <summary>One named texture; for a card, <see cref="Name"/> is its code: <c>Ah</c>, <c>Td</c>, …</summary>
        [Serializable]
        public struct NamedTexture
        {
            /// <summary>
            /// Compared with ==, so matches are exact and case-sensitive.
            /// </summary>
            public string Name;
            public Texture2D Texture;
        }

        /// <summary>Named by card code: <c>Ah</c>, <c>Td</c>, …</summary>
        [Tooltip("Named by card code: As, Td, …")]
        public NamedTexture[] Cards = new NamedTexture[0];

        /// <summary>One chip value and its model.</summary>
        [Serializable]
        public struct Chip
        {
            /// <summary>
            /// A long, so large chip values fit.
            /// </summary>
            public long Value;
            public GameObject Prefab;
        }

        /// <summary>Highest value first, down to 1, so every amount can be made exactly.</summary>
        [Header("Chips")]
        [Tooltip("Highest value first, down to 1, so every amount can be made exactly.")]
        public Chip[] Chips = new Chip[0];

        /// <summary>
        /// Cache for Current; Unity's overloaded != treats a destroyed asset as null, so it is
        /// loaded again.
        /// </summary>
        private static CasinoLook current;

        /// <summary>
        /// Array.Find returns a default NamedTexture when no name matches, so an unknown code gives
        /// a null texture rather than throwing; with duplicate names the first wins.
        /// </summary>
        public Texture2D Card(string code) =>
            Array.Find(Cards, t => t.Name == code).Texture;

        /// <summary>
        /// Same rules as Card: the first exact match, or null.
        /// </summary>
        public Texture2D Symbol(string symbol) =>
            Array.Find(SlotSymbols, t => t.Name == symbol).Texture;

        /// <summary>Named by slot symbol: <c>Cherry</c>, <c>Seven</c>, …</summary>
        [Tooltip("Named by slot symbol: Cherry, Seven, …")]
        public NamedTexture[] SlotSymbols = new NamedTexture[0];

        /// <summary>The clothes' color palette, then the same with other hues.</summary>
        [Tooltip("The clothes' color palette, then the same with other hues.")]
        public Texture2D[] Palettes = new Texture2D[0];

        /// <summary>The bodies players choose from.</summary>
        [Tooltip("The bodies players choose from.")]
        public AvatarModel[] Avatars = new AvatarModel[0];

        /// <summary>The casino's one; loaded from the Resources folder the first time it's asked for.</summary>
        public static CasinoLook Current =>
            current != null ? current : current = Resources.Load<CasinoLook>("CasinoLook");

        /// <summary>A chip's width, in meters.</summary>
        public const float ChipWidth = 0.075f;

        /// <summary>
        /// Thickness of one chip, in the same unit as ChipWidth.
        /// </summary>
        public const float ChipHeight = 0.014f;

        /// <summary>The back of every card.</summary>
        public Texture2D CardBack;

        /// <summary>The material cards are drawn with.</summary>
        public Material CardMaterial;

        /// <summary>Every button, in the casino's signature style.</summary>
        [Header("Controls")]
        public Material ButtonMaterial;

        public Material HighlightMaterial;

        public TMP_FontAsset Font;

        [Header("Sound")]
        public AudioClip Music;

        public AudioClip Ambience;

        /// <summary>
        /// Each array is a set of variants; PlayAt and Click pick one at random, and an empty array
        /// plays nothing.
        /// </summary>
        public AudioClip[] CardSounds = new AudioClip[0];
        public AudioClip[] ChipSounds = new AudioClip[0];
        public AudioClip[] ClickSounds = new AudioClip[0];
        public AudioClip[] ReelStopSounds = new AudioClip[0];
        public AudioClip[] WinSounds = new AudioClip[0];
        public AudioClip[] BigWinSounds = new AudioClip[0];
        public AudioClip[] CheerSounds = new AudioClip[0];

        /// <summary>The roulette ball.</summary>
        public AudioClip[] BallSounds = new AudioClip[0];
    }
}
