/*
 * Plays all sound from one component: in Awake it adds three AudioSources to its object, a music
 * loop and an ambience loop that both start silent, plus a source for clicks. The two volumes live
 * in PlayerPrefs; setting either clamps and saves it, then refreshes the fields the running
 * instance reads. Update eases the loops toward targets that depend on InWorld. PlayAt spawns a
 * short-lived 3D source at a position and destroys it once the clip has ended.
 */
using UnityEngine;

namespace Casino.Client.World
{
    /// <summary>
    /// All the game's sound: background music and ambience, and small one-shot sounds played where
    /// they're heard — a click, chips moving, a card. Everything comes from <see cref="CasinoLook"/>;
    /// the volumes are set from the pause menu and saved per machine.
    /// </summary>
    public sealed class CasinoAudio : MonoBehaviour
    {
        private const string MusicKey = "Casino.MusicVolume";
        private const string EffectsKey = "Casino.EffectsVolume";

        /// <summary>How far an effect is heard; beyond this it has fallen to silence.</summary>
        private const float HearingDistance = 14f;

        /// <summary>
        /// Set by the last Awake to run; the static methods do nothing while it is null.
        /// </summary>
        private static CasinoAudio instance;

        public static float MusicVolume
        {
            // Saved values win; 0.35 is used until one is saved, and 0.8 for effects.
            get => PlayerPrefs.GetFloat(MusicKey, 0.35f);
            set => Save(MusicKey, value);
        }

        public static float EffectsVolume
        {
            get => PlayerPrefs.GetFloat(EffectsKey, 0.8f);
            set => Save(EffectsKey, value);
        }

        /// <summary>Music is ducked in the gaming hall's noise, and there ambience takes over.</summary>
        public bool InWorld { get; set; }

        private AudioSource music;
        private AudioSource ambience;
        private AudioSource clicks;
        private float musicVolume;
        private float effectsVolume;

        private static void Save(string key, float value)
        {
            // Clamped before saving, so 1.5 is stored as 1 and -0.2 as 0.
            PlayerPrefs.SetFloat(key, Mathf.Clamp01(value));
            if (instance != null)
            {
                instance.ReadVolumes();
            }
        }

        private void Awake()
        {
            instance = this;
            ReadVolumes();

            CasinoLook look = CasinoLook.Current;
            // Sources are created even without a CasinoLook or clip, so Update always has
            // something to fade.
            music = Loop(look != null ? look.Music : null);
            ambience = Loop(look != null ? look.Ambience : null);
            clicks = gameObject.AddComponent<AudioSource>();
        }

        /// <summary>A looping bed; the clips start at zero and the sources keep running, so
        /// raising the volume fades the sound in rather than starting it on a loop point.</summary>
        private AudioSource Loop(AudioClip clip)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.volume = 0f;
            if (clip != null)
            {
                source.Play();
            }
            return source;
        }

        /// <summary>Keeps the saved volumes at hand; refreshed whenever one of them is set.</summary>
        private void ReadVolumes()
        {
            musicVolume = MusicVolume;
            effectsVolume = EffectsVolume;
        }

        private void Update()
        {
            // Real seconds, so the fade goes on while the game is paused.
            music.volume = Mathf.MoveTowards(
                music.volume, musicVolume * (InWorld ? 0.6f : 1f), Time.unscaledDeltaTime * 0.5f);
            // Ambience plays only in the world, at 30% of the effects volume: 0.8 gives 0.24,
            // reached in 0.8 seconds at 0.3 per second.
            ambience.volume = Mathf.MoveTowards(
                ambience.volume, InWorld ? effectsVolume * 0.3f : 0f, Time.unscaledDeltaTime * 0.3f);
        }

        /// <summary>A sound at a place in the world: it fades with the distance and is wherever
        /// it came from, so a win three tables away doesn't sound like it's here.</summary>
        public static void PlayAt(AudioClip[] clips, Vector3 position, float volume = 1f)
        {
            // Nothing is created when effects are muted or there are no clips.
            if (instance == null || clips == null || clips.Length == 0 || instance.effectsVolume <= 0f)
            {
                return;
            }

            // The integer overload excludes the upper bound, so any index in the array can come
            // up.
            AudioClip clip = clips[Random.Range(0, clips.Length)];
            var soundObject = new GameObject("Sound") { transform = { position = position } };
            var source = soundObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume * instance.effectsVolume;
            source.spatialBlend = 1f;
            // Linear rolloff keeps full volume within 2.5 and falls to silence at 14.
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2.5f;
            source.maxDistance = HearingDistance;
            // Slightly different on every play, so a fast run of cards or chips isn't a machine gun.
            source.pitch = Random.Range(0.96f, 1.04f);
            source.Play();
            // Higher pitch plays faster, so the lifetime is divided by it: a 1-second clip at 1.04
            // lives about 1.06 seconds, including the 0.1 margin.
            Object.Destroy(soundObject, clip.length / source.pitch + 0.1f);
        }

        public static void Click()
        {
            var look = CasinoLook.Current;
            if (instance != null && look != null && look.ClickSounds.Length > 0)
            {
                // A non-spatial one-shot at half the effects volume; one-shots overlap on the same
                // source.
                instance.clicks.PlayOneShot(
                    look.ClickSounds[Random.Range(0, look.ClickSounds.Length)],
                    instance.effectsVolume * 0.5f);
            }
        }
    }
}
