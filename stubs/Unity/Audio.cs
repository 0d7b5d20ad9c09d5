// Stand-in for Unity's audio, web requests and asset bundles. AudioClip holds samples; AudioSource plays by moving its
// timeSamples on with frame time and stops at the clip's end. GetAudioClip reads a WAV file from a file URI (NAudio.Core).
// AssetBundle reads the stand-in's own placeholder bundle format: JSON naming each asset, see README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, WAV, MPEG, OGGVORBIS }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>
    /// Always reports done, so a coroutine yielding one goes on in the same frame; Unity's
    /// operations can still be pending.
    /// </summary>
    public class AsyncOperation { public bool isDone => true; }

    public class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : samples / (float)frequency;
        /// <summary>
        /// stream is ignored and all samples are held in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool GetData(float[] buffer, int offsetSamples) { Array.Copy(data, offsetSamples * channels, buffer, 0, Math.Min(buffer.Length, data.Length - offsetSamples * channels)); return true; }
        public bool SetData(float[] buffer, int offsetSamples) { Array.Copy(buffer, 0, data, offsetSamples * channels, Math.Min(buffer.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public class AudioListener : Behaviour { public static bool pause { get; set; } }

    public class AudioSource : Behaviour
    {
        bool playing, paused;
        public AudioClip clip;
        public float volume = 1, spatialBlend, minDistance = 1, maxDistance = 500, dopplerLevel = 1, reverbZoneMix = 1, pitch = 1;
        public int priority = 128;
        public bool playOnAwake = true, loop, bypassEffects, bypassListenerEffects, bypassReverbZones;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public int timeSamples { get; set; }
        public bool isPlaying => playing && !paused;
        public void Play() { playing = clip; paused = false; timeSamples = 0; }
        public void Stop() { playing = paused = false; timeSamples = 0; }
        public void Pause() => paused = true;
        public void UnPause() => paused = false;
        /// <summary>
        /// Only moves the play position on; nothing is mixed or heard, so volume, spatial and
        /// rolloff settings have no effect here, unlike Unity.
        /// </summary>
        internal void Advance(float delta)
        {
            if (!isPlaying || AudioListener.pause) return;
            timeSamples += (int)(delta * clip.frequency * pitch);
            if (timeSamples < clip.samples) return;
            if (loop) timeSamples %= Math.Max(1, clip.samples); else Stop();
        }
    }

    /// <summary>Reads the stand-in's placeholder bundles: a JSON object whose keys are asset paths.
    /// A prefab lists "nodes" ("name parent x y z"; the first is the root), optional "meshes" (nodes given a mesh and a material
    /// with a blank texture) and "skins" (skinned meshes: "points" as "bone x y z" in model space, optional "triangles").
    /// An audio clip is {"clip": seconds} of silence.</summary>
    public class AssetBundle : Object
    {
        static GameObject shelf;
        JsonElement root;
        readonly Dictionary<string, Object> loaded = new();
        /// <summary>
        /// Parses the JSON placeholder format described above instead of a Unity asset bundle;
        /// input that is not JSON gives null.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            try { return new AssetBundle { root = JsonDocument.Parse(binary).RootElement.Clone() }; }
            catch (JsonException) { return null; }
        }
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!loaded.TryGetValue(name, out var asset) || !asset)
                if (root.TryGetProperty(name, out var entry)) loaded[name] = asset = entry.TryGetProperty("clip", out var seconds) ? Clip(name, seconds.GetSingle()) : Prefab(entry);
            return asset as T;
        }
        static AudioClip Clip(string path, float seconds)
        {
            var clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(path), (int)(seconds * 8000), 1, 8000, false);
            return clip;
        }
        static Vector3 Point(string[] p, int at) => new Vector3(float.Parse(p[at], System.Globalization.CultureInfo.InvariantCulture), float.Parse(p[at + 1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(p[at + 2], System.Globalization.CultureInfo.InvariantCulture));
        static Material Blank() => new Material((Shader)null) { mainTexture = new Texture2D(4, 4) };
        static GameObject Prefab(JsonElement entry)
        {
            if (!shelf) { shelf = new GameObject("AssetBundleShelf"); shelf.SetActive(false); }
            var nodes = new Dictionary<string, Transform>();
            GameObject prefab = null;
            foreach (var line in entry.GetProperty("nodes").EnumerateArray().Select(n => n.GetString().Split(' ')))
            {
                var t = new GameObject(line[0]).transform;
                if (prefab == null) { prefab = t.gameObject; t.SetParent(shelf.transform, false); }
                else { t.SetParent(nodes[line[1]], false); t.localPosition = Point(line, 2); }
                nodes[line[0]] = t;
            }
            if (entry.TryGetProperty("meshes", out var meshes))
                foreach (var n in meshes.EnumerateArray())
                {
                    var go = nodes[n.GetString()].gameObject;
                    go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Quad);
                    go.AddComponent<MeshRenderer>().sharedMaterial = Blank();
                }
            if (entry.TryGetProperty("skins", out var skins))
                foreach (var s in skins.EnumerateArray())
                {
                    var points = s.GetProperty("points").EnumerateArray().Select(p => p.GetString().Split(' ')).ToArray();
                    var bones = points.Select(p => nodes[p[0]]).Distinct().ToArray();
                    var skin = new GameObject(s.GetProperty("name").GetString()).AddComponent<SkinnedMeshRenderer>();
                    skin.transform.SetParent(prefab.transform, false);
                    skin.sharedMesh = new Mesh
                    {
                        name = skin.name,
                        vertices = points.Select(p => Point(p, 1)).ToArray(),
                        boneWeights = points.Select(p => new BoneWeight { boneIndex0 = Array.IndexOf(bones, nodes[p[0]]), weight0 = 1 }).ToArray(),
                        bindposes = bones.Select(b => b.worldToLocalMatrix * skin.transform.localToWorldMatrix).ToArray(),
                        triangles = s.TryGetProperty("triangles", out var tris) ? tris.EnumerateArray().Select(i => i.GetInt32()).ToArray() : Enumerable.Range(0, points.Length / 3 * 3).ToArray()
                    };
                    skin.bones = bones; skin.rootBone = prefab.transform;
                    skin.sharedMaterial = Blank();
                }
            return prefab;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        internal string uri;
        internal AudioClip clip;
        public Result result { get; private set; } = Result.InProgress;
        /// <summary>
        /// Does all the work before returning and reads only a WAV file at the URI's local path,
        /// ignoring AudioType; Unity sends the request asynchronously and decodes by the given
        /// type.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                using var reader = new NAudio.Wave.WaveFileReader(new Uri(uri).LocalPath);
                var provider = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(reader);
                var samples = new List<float>(); var buffer = new float[4096]; int read;
                while ((read = provider.Read(buffer, 0, buffer.Length)) > 0) samples.AddRange(buffer.Take(read));
                int channels = reader.WaveFormat.Channels;
                clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(uri), samples.Count / channels, channels, reader.WaveFormat.SampleRate, false);
                clip.SetData(samples.ToArray(), 0);
                result = Result.Success;
            }
            catch (Exception) { result = Result.DataProcessingError; }
            return new UnityWebRequestAsyncOperation();
        }
        public void Dispose() { }
    }
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType type) => new UnityWebRequest { uri = uri };
    }
    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request) => request.clip;
    }
}
