/*
 * Handles a visiting merchant's client-side voice, music and body, plus a one-time tally of
 * container contents into a visit record. MerchantAudio loads two music clips and voice cues from
 * an embedded bundle and optional .wav files. Each LateUpdate it reads shared ZDO values
 * (tm.start, tm.musicAt, tm.buyVoice, tm.leave) to decide when voice lines play and how the two
 * tracks cross-fade against server time. It publishes a static Duck level that MerchantMusicDuck
 * uses to lower the game's own music. MerchantBody feeds the speech level into its presentation
 * and rebuilds the Trader list, and MerchantCatalogMigration spreads its container scan over
 * repeated Tick calls.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using IO = System.IO;
using Random = UnityEngine.Random;

namespace TravelingMerchant
{
    /// <summary>
    /// An execution order of 100 makes Unity run this component's updates after components left at
    /// the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class MerchantAudio : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to exactly two clips; Track and LateUpdate treat index 0 as the first track
        /// and index 1 as the second.
        /// </summary>
        public AudioClip[] Clips { get; private set; } = Array.Empty<AudioClip>();
        /// <summary>
        /// Seconds that the end of one track overlaps the start of the other in Track.
        /// </summary>
        public const float Crossfade = 4f;
        /// <summary>
        /// Length in seconds of one envelope window; at 44100 Hz that is 882 samples per channel.
        /// </summary>
        private const float SpeechWindow = 0.02f;
        /// <summary>
        /// Resolved once by reflection; CacheSpeech invokes it and treats its bool result as
        /// success of reading the clip's samples.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ReadClipSamples = typeof(AudioClip).GetMethod("GetData", new[] { typeof(float[]), typeof(int) });
        /// <summary>
        /// Static, so the embedded voice bundle is loaded once and shared by every merchant
        /// instance.
        /// </summary>
        private static AssetBundle voiceAssets;
        /// <summary>
        /// Normalised loudness per SpeechWindow for each voice clip; an empty array marks a clip
        /// whose samples could not be read, so it is not retried and gives no speech level.
        /// </summary>
        private readonly Dictionary<AudioClip, float[]> speechEnvelopes = new Dictionary<AudioClip, float[]>();
        /// <summary>
        /// Static and shared: LateUpdate moves it toward 0 or 1, MerchantMusicDuck scales the game
        /// music by 1 - Duck, and OnDestroy resets it.
        /// </summary>
        public static float Duck { get; private set; }
        /// <summary>
        /// Returns 1 at 1.8 m or closer, 0 at 3.5 m or beyond, and eases between; at 2.65 m
        /// InverseLerp gives 0.5 and SmoothStep keeps 0.5.
        /// </summary>
        public static float Proximity(float distance) =>
            1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.8f, 3.5f, distance));
        private AudioSource voice;
        private readonly AudioSource[] music = new AudioSource[2];
        private readonly bool[] active = new bool[2];
        private readonly Dictionary<string, List<AudioClip>> voices =
            new Dictionary<string, List<AudioClip>>();
        private ZNetView view;
        /// <summary>
        /// The -100 starting values let the first trade and farewell pass their cooldowns;
        /// lastDistance starts at 100 so a farewell needs the player to have been within 3.5 m
        /// first.
        /// </summary>
        private float lastTrade = -100f, lastPurchase, lastDistance = 100, lastFarewell = -100f;
        private bool arrivalChecked, voicesReady, farewellArmed, departed;
        public bool ArrivalQueued { get; private set; }
        public int TradeCalls { get; private set; }
        public int PurchaseCalls { get; private set; }
        public int ToastCalls => 0;
        public float SpeechAmount { get; private set; }
        /// <summary>
        /// Builds the envelope once per clip: RMS loudness over each window, then mapped against
        /// the loudest window so levels under 6% of it read 0 and those over 70% read 1.
        /// </summary>
        private void CacheSpeech(AudioClip clip)
        {
            if (speechEnvelopes.ContainsKey(clip))
                return;
            // Samples arrive interleaved across channels, so the buffer holds samples times
            // channels values.
            var data = new float[clip.samples * clip.channels];
            if (!(bool)ReadClipSamples.Invoke(clip, new object[] { data, 0 }))
            {
                speechEnvelopes[clip] = Array.Empty<float>();
                return;
            }
            // Window size in interleaved values; a 44100 Hz stereo clip gives 882 * 2 = 1764.
            int size = Mathf.Max(1, Mathf.RoundToInt(clip.frequency * SpeechWindow)) * clip.channels;
            // Ceiling division so a short final window still gets a level.
            var levels = new float[(data.Length + size - 1) / size]; float maximum = 0f;
            for (int i = 0; i < levels.Length; i++)
            {
                double total = 0; int start = i * size, end = Mathf.Min(start + size, data.Length);
                for (int j = start; j < end; j++)
                    total += data[j] * data[j];
                levels[i] = Mathf.Sqrt((float)(total / Math.Max(1, end - start)));
                maximum = Mathf.Max(maximum, levels[i]);
            }
            for (int i = 0; i < levels.Length; i++)
                levels[i] = maximum < .0001f ? 0f : Mathf.Sqrt(Mathf.InverseLerp(maximum * .06f, maximum * .7f, levels[i]));
            speechEnvelopes[clip] = levels;
        }
        /// <summary>
        /// Turns the playing clip's position into a smoothed 0..1 speech level for MerchantBody. It
        /// falls to 0 when nothing plays, the voice is muted, or the clip has no envelope.
        /// </summary>
        private void UpdateSpeech()
        {
            float target = 0f; float[] envelope;
            if (voice && voice.isPlaying && !Plugin.MuteVoice.Value && voice.clip &&
                speechEnvelopes.TryGetValue(voice.clip, out envelope) && envelope.Length != 0)
            {
                // Position in window units: seconds played divided by 0.02, so 1.23 s gives 61.5
                // and the next line blends windows 61 and 62 half and half.
                float cursor = voice.timeSamples / (float)voice.clip.frequency / SpeechWindow;
                int index = Mathf.Clamp((int)cursor, 0, envelope.Length - 1);
                target = Mathf.Lerp(envelope[index], envelope[Mathf.Min(index + 1, envelope.Length - 1)], cursor - index);
            }
            // Frame-rate-independent smoothing that rises a little faster (rate 28) than it falls
            // (rate 20).
            SpeechAmount = Mathf.Lerp(SpeechAmount, target, 1f - Mathf.Exp(-Time.deltaTime * (target > SpeechAmount ? 28f : 20f)));
            // Snaps to exactly 0 so tiny residues do not linger.
            if (target == 0f && SpeechAmount < .001f)
                SpeechAmount = 0f;
        }
        public double MusicPosition { get; private set; }
        public float MusicGain { get; private set; }
        public bool Paused { get; private set; }
        public AudioClip PurchaseClip => null;
        public AudioClip ToastClip => null;

        public int FarewellCalls { get; private set; }
        public bool FarewellArmed => farewellArmed;
        /// <summary>
        /// Called after a local purchase; LateUpdate then plays one farewell when the player next
        /// walks out of 3.5 m.
        /// </summary>
        public void BoughtLocally()
        {
            farewellArmed = true;
            departed = false;
        }
        /// <summary>
        /// True when there is no earlier stamp or at least 10 s have passed; previous 100 and now
        /// 109 gives false.
        /// </summary>
        public static bool PurchaseVoiceDue(double now, double previous) =>
            previous <= 0d || now - previous >= 10d;
        /// <summary>
        /// Returns the first clip of a cue, which for arrival, purchase and farewell is the bundled
        /// clip, because LoadVoices adds those before any file clips.
        /// </summary>
        public AudioClip VoiceClip(string cue) =>
            voices.TryGetValue(cue, out var clips) && clips.Count > 0 ? clips[0] : null;

        /// <summary>
        /// Skips all audio on a dedicated server and throws if either music clip is missing. Builds
        /// two non-spatial music sources and one spatial voice source, then starts voice loading.
        /// </summary>
        private void Awake()
        {
            if (Plugin.Dedicated) { enabled = false; return; }
            view = GetComponent<ZNetView>();
            Clips = new[] { "MerchantSecret", "CampfireTreasures" }
                .Select(n => Plugin.AudioAssets.LoadAsset<AudioClip>("Assets/Audio/" + n + ".wav")).ToArray();
            if (Clips.Any(c => !c)) throw new InvalidOperationException("Missing merchant music");
            for (int i = 0; i < 2; i++)
            {
                music[i] = Source("BeedleMusic" + i, 0f);
                music[i].clip = Clips[i];
                music[i].volume = 0f;
            }
            voice = Source("BeedleVoice", 1f);
            voice.minDistance = 1f; voice.maxDistance = 6f; voice.dopplerLevel = 0f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.outputAudioMixerGroup = null;
            voice.bypassEffects = true; voice.bypassListenerEffects = true; voice.bypassReverbZones = true;
            voice.reverbZoneMix = 0f;
            // Seeding from the stored stamp means a purchase recorded before this client created
            // the object is not voiced.
            lastPurchase = view && view.IsValid() ? view.GetZDO().GetFloat("tm.buyVoice", 0f) : 0f;
            StartCoroutine(LoadVoices());
        }
        /// <summary>
        /// Creates a child source 1.3 m above the merchant; in Unity a lower priority number ranks
        /// higher, so the spatial voice (80) outranks the music (160).
        /// </summary>
        private AudioSource Source(string name, float spatial)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
            child.transform.localPosition = Vector3.up * 1.3f;
            var source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = spatial;
            source.priority = spatial > 0f ? 80 : 160;
            return source;
        }
        private IEnumerator LoadVoices()
        {
            // Loaded only once per process; later instances reuse the static bundle.
            if (!voiceAssets)
            {
                using var resource = typeof(Plugin).Assembly.GetManifestResourceStream("TravelingMerchant.BeedleVoices")
                    ?? throw new InvalidOperationException("Missing Beedle voices");
                using var raw = new IO.MemoryStream();
                resource.CopyTo(raw);
                voiceAssets = AssetBundle.LoadFromMemory(raw.ToArray());
            }
            foreach (string cue in new[] { "arrival", "purchase", "farewell" })
            {
                AudioClip clip = voiceAssets.LoadAsset<AudioClip>("Assets/BeedleVoices/" + cue + ".mp3");
                if (!clip) throw new InvalidOperationException("Missing voice " + cue);
                voices[cue] = new List<AudioClip> { clip };
                CacheSpeech(clip);
            }
            // Set before the file clips load, so the arrival check in LateUpdate can run while
            // user files are still loading.
            voicesReady = true;

            string folder = IO.Path.Combine(Paths.ConfigPath, "TravelingMerchant", "voices");
            IO.Directory.CreateDirectory(folder);
            // Ordinal sorting gives the same clip order on every run.
            foreach (string file in IO.Directory.GetFiles(folder, "*.wav").OrderBy(f => f, StringComparer.Ordinal))
            {
                string stem = IO.Path.GetFileNameWithoutExtension(file);
                // The cue is the file stem up to the first '-' or '_', lowercased; Farewell_2.wav
                // becomes farewell. Greeting clips can come only from this folder.
                string cue = stem.Split('-', '_')[0].ToLowerInvariant();
                if (cue != "arrival" && cue != "greeting" && cue != "purchase" && cue != "farewell")
                    continue;
                using UnityWebRequest request = UnityWebRequestMultimedia
                    .GetAudioClip(new Uri(file).AbsoluteUri, AudioType.WAV);
                // The coroutine pauses here until the file request finishes.
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Instance.LogWarning("Could not load voice file: " + IO.Path.GetFileName(file));
                    continue;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (!clip) continue;
                // File clips are appended after any bundled clip, so PlayVoice can choose among
                // all of them.
                if (!voices.TryGetValue(cue, out var clips))
                    voices[cue] = clips = new List<AudioClip>();
                clips.Add(clip);
                CacheSpeech(clip);
            }
        }
        /// <summary>
        /// Schedules two tracks in a loop where the second starts Crossfade seconds before the
        /// first ends and the first restarts likewise. With lengths 60 and 40 the cycle is 92 and
        /// track 1 starts at 56; at 95 s track 0 is at 3 (weight 0.75) and track 1 is at 39 (weight
        /// 0.25).
        /// </summary>
        public static void Track(double elapsed, float first, float second, int index, out float position, out float weight)
        {
            double cycle = first + second - Crossfade * 2;
            double start = index == 0 ? 0 : first - Crossfade; float length = index == 0 ? first : second;
            if (elapsed < start) { position = weight = 0; return; }
            // Adding cycle before the second modulo keeps the position non-negative.
            position = (float)(((elapsed - start) % cycle + cycle) % cycle);
            weight = position < length ? Mathf.Min(Mathf.Clamp01(position / Crossfade), Mathf.Clamp01((length - position) / Crossfade)) : 0;
        }
        private void LateUpdate()
        {
            // Pause state is pushed to the sources only when it changes, so pause and unpause are
            // not repeated every frame.
            bool paused = Game.IsPaused() || Time.timeScale == 0f;
            if (paused != Paused)
            {
                Paused = paused;
                foreach (AudioSource source in music)
                    if (source)
                    {
                        if (paused) source.Pause(); else source.UnPause();
                    }
                if (voice)
                {
                    if (paused) voice.Pause(); else voice.UnPause();
                }
            }
            if (Plugin.MuteVoice.Value && voice && voice.isPlaying)
                voice.Stop();
            // While paused or without a valid network view, only speech smoothing runs.
            if (paused || !view || !view.IsValid())
            { UpdateSpeech(); return; }
            ZDO data = view.GetZDO();
            double elapsed = Server.Now - data.GetFloat("tm.start", 0f);
            // Checked once, after the bundled voices are ready. Arrival plays only within 5 s of
            // the visit start and within 65 m, and as a non-spatial sound.
            if (!arrivalChecked && voicesReady)
            {
                arrivalChecked = true;
                if (elapsed >= 0d && elapsed < 5d && Player.m_localPlayer &&
                    Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 65f)
                    ArrivalQueued = PlayVoice("arrival", true);
            }
            // A purchase voice needs a stamp newer than the last one seen and less than 1.5 s old
            // by server time.
            float bought = data.GetFloat("tm.buyVoice", 0f);
            if (bought > lastPurchase)
            {
                lastPurchase = bought;
                if (Server.Now - bought < 1.5 && PlayVoice("purchase"))
                    PurchaseCalls++;
            }
            voice.volume = Plugin.VoiceVolume.Value * (voice.outputAudioMixerGroup ? 1f : AudioMan.GetSFXVolume());
            float distance = Player.m_localPlayer ? Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) : 100f;
            // Fires on the frame the player crosses from within 3.5 m to beyond it, at most once
            // per arming, with a 10 s real-time cooldown.
            if (farewellArmed && !departed && lastDistance <= 3.5f && distance > 3.5f)
            {
                departed = true; farewellArmed = false;
                if (Time.realtimeSinceStartup - lastFarewell >= 10f && PlayVoice("farewell"))
                { lastFarewell = Time.realtimeSinceStartup; FarewellCalls++; }
            }
            lastDistance = distance;
            // Music timing falls back to the visit start when no separate music start is stored.
            float musicAt = data.GetFloat("tm.musicAt", 0f);
            if (musicAt <= 0f)
                musicAt = data.GetFloat("tm.start", 0f);
            bool musicAvailable = !Plugin.MuteMusic.Value && Plugin.MusicVolume.Value > 0f && MusicMan.m_masterMusicVolume > 0f;
            // Music fades with player distance and drops to zero once tm.leave is set.
            float gainTarget = musicAvailable && musicAt > 0f && data.GetFloat("tm.leave", 0f) == 0f ? Proximity(distance) : 0f;
            // Moving at 2.5 per second, gain goes from 0 to 1 in 0.4 s.
            MusicGain = Plugin.MuteMusic.Value ? 0f : Mathf.MoveTowards(MusicGain, gainTarget, Time.deltaTime * 2.5f);
            // Duck rises at 4 per second, and tracks start only when it reaches 0.999, so game
            // music is lowered about 0.25 s before merchant music begins.
            Duck = Mathf.MoveTowards(Duck, MusicGain > .001f && musicAvailable ? 1f : 0f, Time.deltaTime * 4f);
            MusicPosition = musicAt > 0f ? Math.Max(0d, Server.Now - musicAt) : 0d;
            for (int i = 0; i < 2; i++)
            {
                // The mixer group is attached once MusicMan exists, so game music volume settings
                // also apply.
                if (MusicMan.instance && !music[i].outputAudioMixerGroup)
                    music[i].outputAudioMixerGroup = MusicMan.instance.m_musicMixer;
                Track(MusicPosition, Clips[0].length, Clips[1].length, i, out float position, out float weight);
                bool should = musicAt > 0f && MusicGain > .001f && weight > 0 && Duck >= .999f && !Plugin.MuteMusic.Value;
                // A track restarts and seeks when it becomes active or has stopped on its own,
                // stops when it becomes inactive, and re-seeks if it drifts more than 0.4 s from
                // the scheduled position.
                if (should && (!active[i] || (!music[i].isPlaying && !AudioListener.pause)))
                { music[i].Play(); Seek(music[i], position); }
                else if (!should && active[i]) music[i].Stop();
                else if (should && !AudioListener.pause && Mathf.Abs((float)music[i].timeSamples / music[i].clip.frequency - position) > .4f) Seek(music[i], position);
                active[i] = should;
                music[i].volume = should ? weight * MusicGain * Plugin.MusicVolume.Value * MusicMan.m_masterMusicVolume : 0f;
            }
            UpdateSpeech();
        }
        /// <summary>
        /// Returns false without playing when voice is muted, volume is zero or the cue has no
        /// clips; otherwise it picks a random clip for the cue.
        /// </summary>
        private bool PlayVoice(string cue, bool summon = false)
        {
            if (Plugin.MuteVoice.Value || Plugin.VoiceVolume.Value <= 0f || !voices.TryGetValue(cue, out var clips) || clips.Count == 0) return false;
            voice.spatialBlend = summon ? 0f : 1f;
            voice.clip = clips[Random.Range(0, clips.Count)];
            voice.Play(); return true;
        }
        /// <summary>
        /// Clamped to the last sample so a position at or past the clip end stays valid.
        /// </summary>
        private static void Seek(AudioSource source, float seconds) => source.timeSamples = Mathf.Clamp(Mathf.RoundToInt(seconds * source.clip.frequency), 0, source.clip.samples - 1);
        /// <summary>
        /// Rate-limited to once per second of server time; it does nothing while the component is
        /// disabled.
        /// </summary>
        public void PlayTrade()
        {
            if (!enabled || Server.Now - lastTrade < 1d) return;
            lastTrade = (float)Server.Now;
            if (PlayVoice("greeting")) TradeCalls++;
        }
        /// <summary>
        /// Keeps the bundled clips, which belong to the shared static bundle, and destroys only
        /// clips loaded from files.
        /// </summary>
        private void OnDestroy()
        {
            Duck = 0f;
            foreach (var clips in voices.Values)
                foreach (AudioClip clip in clips)
                    if (clip && clip != VoiceClip("arrival") && clip != VoiceClip("purchase") && clip != VoiceClip("farewell"))
                        Destroy(clip);
        }
    }

    [HarmonyPatch(typeof(MusicMan), "UpdateMusic")]
    internal static class MerchantMusicDuck
    {
        /// <summary>
        /// Accessor for MusicMan's private m_musicSource field.
        /// </summary>
        private static readonly AccessTools.FieldRef<MusicMan, AudioSource> Source =
            AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource");
        private static MusicMan last;
        private static float unducked;
        /// <summary>
        /// Restores the volume saved last frame so UpdateMusic works from the game's own level
        /// rather than the ducked one, which would otherwise compound each frame.
        /// </summary>
        private static void Prefix(MusicMan __instance)
        {
            if (last == __instance && Source(__instance)) Source(__instance).volume = unducked;
        }
        /// <summary>
        /// Saves the game's volume, then scales it down by the merchant duck level.
        /// </summary>
        private static void Postfix(MusicMan __instance)
        {
            AudioSource source = Source(__instance);
            if (!source) return;
            last = __instance; unducked = source.volume;
            source.volume *= 1f - MerchantAudio.Duck;
        }
    }

    public sealed class MerchantBody : MonoBehaviour, Hoverable, Interactable
    {
        private readonly Dictionary<string, Trader.TradeItem> stock =
            new Dictionary<string, Trader.TradeItem>();
        private ZNetView view;
        /// <summary>
        /// Null while the network view is missing or invalid; callers must handle null.
        /// </summary>
        private ZDO Data => view && view.IsValid() ? view.GetZDO() : null;
        internal ZDO VisitData => Data;
        private BeedlePresentation presentation;
        private MerchantAudio speechAudio;
        internal BeedlePresentation Presentation => presentation;
        public bool CanTrade { get; private set; }
        public const float TradeDistance = 1.8f;
        public bool InTradeRange(Humanoid user) =>
            user && Vector3.Distance(user.transform.position, transform.position) <= TradeDistance;
        /// <summary>
        /// Each triangle uses three indices, so index counts are divided by 3.
        /// </summary>
        public int BodyTriangles => GetComponentsInChildren<SkinnedMeshRenderer>().Sum(r => r.sharedMesh.triangles.Length / 3);
        public int PropTriangles => 0;
        public bool WarmingHands => false;
        public float WarmingJoin => 0f;
        public string CurrentMotion { get; private set; } = "StandingIdle";
        public float FarewellPitch => 0f;
        public bool DrawingTankard => false;
        public float AttentionYaw => presentation?.AttentionYaw ?? 0f;
        public float AttentionPitch => presentation?.AttentionPitch ?? 0f;
        public static bool Reserved(Chair chair) => false;
        /// <summary>
        /// Adds presentation, a 1.7 m capsule collider centred at 0.85 m so it rests at the feet,
        /// and the audio component, but only on clients with a valid view.
        /// </summary>
        private void Awake()
        {
            view = GetComponent<ZNetView>();
            if (!view || !view.IsValid() || Plugin.Dedicated)
                return;
            presentation = new BeedlePresentation(transform);
            var body = gameObject.AddComponent<CapsuleCollider>();
            body.height = 1.7f;
            body.radius = 0.35f;
            body.center = Vector3.up * 0.85f;
            speechAudio = gameObject.AddComponent<MerchantAudio>();
        }
        private void OnDestroy() => presentation?.Dispose();
        private void LateUpdate()
        {
            ZDO data = Data;
            if (data == null || presentation == null)
                return;
            // Trade is allowed only when the presentation tick reports it; the tick is also driven
            // by the voice's current speech level.
            CanTrade = presentation.Tick(data, speechAudio ? speechAudio.SpeechAmount : 0f);
            CurrentMotion = presentation.Motion;
        }
        /// <summary>
        /// Rebuilds the Trader list from Plugin.Resources, leaving it empty if ObjectDB is not
        /// ready. Trade items are cached per resource and only their prices change, taken from the
        /// visit record on each call.
        /// </summary>
        public void RefreshStock()
        {
            Trader trader = GetComponent<Trader>();
            trader.m_items.Clear();
            if (!ObjectDB.instance)
                return;
            foreach (string resource in Plugin.Resources)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(resource);
                if (!prefab)
                    continue;
                if (!stock.TryGetValue(resource, out Trader.TradeItem item))
                    stock[resource] = item = new Trader.TradeItem
                    {
                        m_prefab = prefab.GetComponent<ItemDrop>(),
                        m_stack = 1,
                        m_requiredGlobalKey = MerchantEconomy.Key(resource),
                        m_name = "", m_tooltip = "", m_buyKey = "", m_incrementKey = "",
                        m_buyPlayerEffects = new EffectList()
                    };
                item.m_price = MerchantVisit.Price(Data, resource);
                trader.m_items.Add(item);
                if (MerchantEconomy.WoodBundle(resource))
                {
                    // The ".25" suffix keeps the 25-stack entry separate from the single item in
                    // the cache.
                    string bundle = resource + ".25";
                    if (!stock.TryGetValue(bundle, out var large))
                        stock[bundle] = large = new Trader.TradeItem
                        {
                            m_prefab = prefab.GetComponent<ItemDrop>(),
                            m_stack = 25,
                            m_requiredGlobalKey = MerchantEconomy.Key(resource),
                            m_name = "", m_tooltip = "", m_buyKey = "", m_incrementKey = "",
                            m_buyPlayerEffects = new EffectList()
                        };
                    // The stack costs 25 singles; a single price of 3 gives 75.
                    large.m_price = item.m_price * 25;
                    trader.m_items.Add(large);
                }
            }
        }
        /// <summary>
        /// Shows arriving or leaving status until trading is possible, then the name alone when the
        /// player is out of range, and a trade prompt when in range.
        /// </summary>
        public string GetHoverText()
        {
            if (!CanTrade)
                return Localization.instance.Localize("Beedle\n" + (Data?.GetFloat("tm.leave", 0) > 0 ? "Leaving camp" : "Getting comfortable…"));
            if (!InTradeRange(Player.m_localPlayer))
                return "Beedle";
            return Localization.instance.Localize("Beedle\n" +
                "[<color=yellow><b>$KEY_Use</b></color>] Trade");
        }
        public string GetHoverName() => "Beedle";
        public float GetHoverOffset() => 0f;
        public bool Interact(Humanoid user, bool hold, bool alt) => GetComponent<Trader>().Interact(user, hold, alt);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>
    /// Gathers stored container inventories once and folds their tracked resources into a visit
    /// record's counts.
    /// </summary>
    internal static class MerchantCatalogMigration
    {
        /// <summary>
        /// Raw serialized inventories waiting to be parsed, a few per Tick.
        /// </summary>
        private static readonly Queue<byte[]> inventories = new Queue<byte[]>();
        /// <summary>
        /// Running totals per resource, each capped at that resource's required amount.
        /// </summary>
        private static readonly Dictionary<string, int> totals = new Dictionary<string, int>();
        private static bool started;
        /// <summary>
        /// Clears all progress so the next Tick starts a new scan.
        /// </summary>
        internal static void Reset()
        { inventories.Clear(); totals.Clear(); started = false; }
        /// <summary>
        /// Returns at once after import. The first call queues every container inventory found;
        /// each call parses up to three, and the call that empties the queue writes the results.
        /// </summary>
        internal static void Tick(ZDO record)
        {
            if (record.GetBool("tm.supplyCatalogImported", false))
                return;
            if (!started)
            {
                started = true;
                // Hashes of prefabs that carry a Container, used to pick container objects out of
                // all ZDOs.
                var prefabs = ZNetScene.instance.m_prefabs.Where(p => p && p.GetComponent<Container>())
                    .Select(p => p.name.GetStableHashCode()).ToHashSet();
                // Reads ZDOMan's private object table by reflection.
                var field = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
                foreach (ZDO storage in ((Dictionary<ZDOID, ZDO>)field.GetValue(ZDOMan.instance)).Values)
                    if (prefabs.Contains(storage.GetPrefab()))
                    {
                        byte[] bytes = storage.GetByteArray(ZDOVars.s_items, null);
                        if (bytes != null && bytes.Length != 0)
                            inventories.Enqueue(bytes);
                    }
            }
            for (int work = 0; work < 3 && inventories.Count > 0; work++)
            {
                try
                {
                    // A throwaway inventory used only to deserialize one stored byte array.
                    var inventory = new Inventory("Beedle catalogue snapshot", null, 128, 128);
                    inventory.Load(new ZPackage(inventories.Dequeue()));
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                        if (item.m_dropPrefab && !item.m_cheated && !item.m_customData.ContainsKey("tm.previouslyOwned"))
                        {
                            string prefab = item.m_dropPrefab.name;
                            if (!MerchantEconomy.Tracked(prefab)) continue;
                            string resource = MerchantEconomy.Resource(prefab);
                            if (MerchantEconomy.Key(resource) == "") continue;
                            int required = MerchantEconomy.Required(resource);
                            int current = totals.TryGetValue(resource, out int value) ? value : 0;
                            // Capped at the required amount; with required 50, current 40 and a
                            // stack of 20, the total becomes 50.
                            totals[resource] = Math.Min(required, current + Math.Max(0, item.m_stack));
                        }
                }
                catch (Exception exc)
                { Plugin.Instance.LogWarning("Skipped unreadable catalogue snapshot: " + exc.Message); }
            }
            // Nothing is written until every queued inventory has been parsed.
            if (inventories.Count > 0)
                return;
            foreach (var item in totals)
                record.Set(MerchantEconomy.CountPrefix + item.Key, Math.Max(record.GetInt(MerchantEconomy.CountPrefix + item.Key, 0), item.Value));
            Server.ReconcileProgress(record);
            // Set after the counts are written, so later ticks return at the first check.
            record.Set("tm.supplyCatalogImported", true);
            totals.Clear();
        }
    }
}
