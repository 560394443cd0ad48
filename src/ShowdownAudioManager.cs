using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Showdown31
{
    public enum MusicContext
    {
        Menu,
        Game
    }

    /// <summary>
    /// Music and sound effects. Clips come from Resources: every clip under Audio/Music is a
    /// track, and a track whose name contains "menu" or "game" belongs to that context (a context
    /// with no named track uses them all). Effects under Audio/Sfx are found by their lowercase
    /// file name, e.g. click, deal, draw, discard, knock. A missing clip is silent.
    /// </summary>
    public sealed class ShowdownAudioManager : MonoBehaviour
    {
        private const string MusicFolder = "Audio/Music";
        private const string SfxFolder = "Audio/Sfx";
        private const string MusicVolumeKey = "Showdown31.MusicVolume";
        private const string SfxVolumeKey = "Showdown31.SfxVolume";

        private AudioSource _musicSource;
        private AudioSource _sfxSource;
        private AudioClip[] _musicClips = Array.Empty<AudioClip>();
        private readonly Dictionary<string, AudioClip> _sfxClips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        private MusicContext _context;
        private bool _hasContext;

        public static ShowdownAudioManager Instance { get; private set; }

        public float MusicVolume { get; private set; }
        public float SfxVolume { get; private set; }
        public int MusicClipCount => _musicClips.Length;
        public int SfxClipCount => _sfxClips.Count;

        /// <summary>The name of the track now playing, or null when none is.</summary>
        public string CurrentTrackName => _musicSource != null && _musicSource.isPlaying && _musicSource.clip != null ? _musicSource.clip.name : null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            Instance = null;
        }

        public static ShowdownAudioManager EnsureExists()
        {
            if (Instance != null) return Instance;
            ShowdownAudioManager existing = FindAnyObjectByType<ShowdownAudioManager>();
            if (existing != null) return existing;
            return new GameObject("31 Showdown Audio").AddComponent<ShowdownAudioManager>();
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
            _musicSource = gameObject.AddComponent<AudioSource>();
            _musicSource.playOnAwake = false;
            _musicSource.loop = true;
            _sfxSource = gameObject.AddComponent<AudioSource>();
            _sfxSource.playOnAwake = false;
            MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumeKey, 0.6f));
            SfxVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(SfxVolumeKey, 0.8f));
            _musicSource.volume = MusicVolume;
            _sfxSource.volume = SfxVolume;
            ReloadLibrary();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void SetMusicVolume(float value)
        {
            MusicVolume = Mathf.Clamp01(value);
            _musicSource.volume = MusicVolume;
            PlayerPrefs.SetFloat(MusicVolumeKey, MusicVolume);
            PlayerPrefs.Save();
        }

        public void SetSfxVolume(float value)
        {
            SfxVolume = Mathf.Clamp01(value);
            _sfxSource.volume = SfxVolume;
            PlayerPrefs.SetFloat(SfxVolumeKey, SfxVolume);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Loads the clips again. Music keeps playing when its track is still there; otherwise the
        /// current context starts over with the new tracks.
        /// </summary>
        public void ReloadLibrary()
        {
            _musicClips = (Resources.LoadAll<AudioClip>(MusicFolder) ?? Array.Empty<AudioClip>()).Where(clip => clip != null).ToArray();
            _sfxClips.Clear();
            foreach (AudioClip clip in Resources.LoadAll<AudioClip>(SfxFolder) ?? Array.Empty<AudioClip>())
            {
                if (clip != null && !_sfxClips.ContainsKey(clip.name)) _sfxClips.Add(clip.name, clip);
            }

            if (_musicSource.clip != null && !_musicClips.Any(IsCurrentTrack))
            {
                _musicSource.Stop();
                _musicSource.clip = null;
            }

            if (_hasContext && !_musicSource.isPlaying) PlayMusic(_context);
        }

        /// <summary>
        /// Loops the first track of the context. A track of that context already playing goes on.
        /// </summary>
        public void PlayMusic(MusicContext context)
        {
            _context = context;
            _hasContext = true;
            AudioClip[] tracks = TracksFor(context);
            if (tracks.Length == 0) return;
            if (_musicSource.isPlaying && tracks.Any(IsCurrentTrack)) return;
            PlayTrack(tracks[0]);
        }

        /// <summary>Moves by the step (+1 or -1) through all tracks, wrapping at either end.</summary>
        public void SkipTrack(int step)
        {
            if (_musicClips.Length == 0) return;
            int index = Array.FindIndex(_musicClips, IsCurrentTrack);
            int next = index < 0 ? 0 : ((index + step) % _musicClips.Length + _musicClips.Length) % _musicClips.Length;
            PlayTrack(_musicClips[next]);
        }

        public void PlayClick() => PlayEffect("click");
        public void PlayDeal() => PlayEffect("deal");
        public void PlayDraw() => PlayEffect("draw");
        public void PlayDiscard() => PlayEffect("discard");
        public void PlayKnock() => PlayEffect("knock");
        public void PlayRoundResult() => PlayEffect("round_result");
        public void PlayLifeLoss() => PlayEffect("life_loss");
        public void PlayVictory() => PlayEffect("victory");
        public void PlayBigWin31() => PlayEffect("big_win_31", "won_round", "victory");
        public void PlayWonRound() => PlayEffect("won_round", "round_result");
        public void PlayHonorFinalLife() => PlayEffect("honor_final_life", "life_loss");
        public void PlayWonGame() => PlayEffect("won_game", "victory");
        public void PlayLostGame() => PlayEffect("lost_game", "life_loss");

        private AudioClip[] TracksFor(MusicContext context)
        {
            string tag = context.ToString();
            AudioClip[] named = _musicClips.Where(clip => clip.name.IndexOf(tag, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            return named.Length > 0 ? named : _musicClips;
        }

        /// <summary>Tracks match by name, so a reloaded library keeps the track that plays.</summary>
        private bool IsCurrentTrack(AudioClip clip)
        {
            return _musicSource.clip != null && clip.name == _musicSource.clip.name;
        }

        private void PlayTrack(AudioClip clip)
        {
            _musicSource.Stop();
            _musicSource.clip = clip;
            _musicSource.loop = true;
            _musicSource.volume = MusicVolume;
            _musicSource.Play();
        }

        /// <summary>Plays the first of the named effects that exists.</summary>
        private void PlayEffect(params string[] names)
        {
            foreach (string name in names)
            {
                if (_sfxClips.TryGetValue(name, out AudioClip clip))
                {
                    _sfxSource.PlayOneShot(clip);
                    return;
                }
            }
        }
    }
}
