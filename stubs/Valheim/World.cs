// Stand-in for Valheim's world systems: EnvMan (day length, daylight, cold, wind, time skip), ZoneSystem (global keys,
// ground height from a flat plane a caller may reshape), Pathfinding (a straight route), Chat, Localization, audio
// managers, Game (pause and the stand-in's own boot), and the pieces, mining and ship types the plug-in touches.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Day fraction and daylight come from ZNet's clock modulo the day length. Wind, cold and global
/// keys are plain fields that callers set. Ground height, cover and paths use simple rules instead
/// of the terrain.
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f, m_windIntensity = .5f;
    public Vector3 m_windDir = new(1, 0, 0);
    public bool m_cold;
    bool m_skipTime;
    void Awake() => instance = this;
    public Vector3 GetWindDir() => m_windDir.normalized;
    public float GetWindIntensity() => m_windIntensity;
    public float GetDayFraction() => (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);
    public static bool IsDaylight() { float f = instance.GetDayFraction(); return f >= .25f && f < .75f; }
    public static bool IsCold() => instance && instance.m_cold;
    public bool IsTimeSkipping() => m_skipTime;
    /// <summary>Sleeping: the world's time jumps to the next morning.</summary>
    public void SkipToMorning()
    {
        double day = Math.Floor(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);
        // Worked example: with a 1200 s day and the clock at 1500 s, day is 1, so the time jumps
        // to 2.25 × 1200 = 2700 s, a day fraction of 0.25, the start of daylight.
        ZNet.instance.SetNetTime((day + 1.25) * m_dayLengthSec);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<string> m_globalKeys = new();
    public Func<Vector3, float> m_groundHeight = p => 0f;
    void Awake() => instance = this;
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
    /// <summary>
    /// This always succeeds and reads the replaceable function, whereas the game samples real
    /// terrain.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height) { height = m_groundHeight(p); return true; }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Wolf }
    public class AgentSettings { public AgentType m_type; public NavMeshBuildSettings m_build; public bool m_canSwim = true; }
    public static Pathfinding instance;
    readonly List<AgentSettings> m_agentSettings = new();
    void Awake() { instance = this; foreach (AgentType t in Enum.GetValues(typeof(AgentType))) AddAgent(t); }
    AgentSettings AddAgent(AgentType type, AgentSettings copy = null)
    {
        var s = new AgentSettings { m_type = type, m_build = copy?.m_build ?? new NavMeshBuildSettings { agentTypeID = (int)type, agentRadius = .5f, agentHeight = 2, agentSlope = 45 }, m_canSwim = copy?.m_canSwim ?? true };
        while (m_agentSettings.Count <= (int)type) m_agentSettings.Add(null);
        return m_agentSettings[(int)type] = s;
    }
    AgentSettings GetSettings(AgentType type) => (int)type < m_agentSettings.Count ? m_agentSettings[(int)type] : null;
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        if (GetSettings(agentType) == null) return false;
        // No navmesh is used: any registered agent type gets a straight two-point route.
        path.Add(from); path.Add(to);
        return true;
    }
}

/// <summary>
/// Text comes back unchanged, so $ tokens stay literal, unlike the game, which translates them.
/// </summary>
public class Localization { public static Localization instance = new(); public string Localize(string text) => text; }

public class UserInfo
{
    public string Name = "";
    public static UserInfo GetLocalUser() => new() { Name = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "" };
}

public class Talker : MonoBehaviour { public enum Type { Whisper, Normal, Shout, Ping } }

public class Chat : MonoBehaviour
{
    public class WorldTextInstance
    {
        public long m_talkerID;
        public GameObject m_go;
        public Vector3 m_position;
        public Talker.Type m_type;
        public string m_name = "", m_text = "";
        public TextMeshProUGUI m_textMeshField;
    }
    public static Chat instance;
    public readonly List<string> m_chatBuffer = new();
    public readonly List<WorldTextInstance> m_worldTexts = new();
    float m_hideTimer = 10f;
    void Awake() => instance = this;
    void Update() => m_hideTimer += Time.deltaTime;
    public void AddString(string text) => m_chatBuffer.Add(text);
    internal void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        var world = FindExistingWorldText(senderID);
        if (world == null) m_worldTexts.Add(world = new WorldTextInstance { m_talkerID = senderID, m_textMeshField = new GameObject("WorldText").AddComponent<TextMeshProUGUI>() });
        world.m_go = go; world.m_position = position; world.m_type = type; world.m_name = user.Name; world.m_text = text;
        world.m_textMeshField.text = text;
    }
    WorldTextInstance FindExistingWorldText(long senderID) => m_worldTexts.FirstOrDefault(w => w.m_talkerID == senderID);
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    public UnityEngine.Audio.AudioMixerGroup m_musicMixer;
    public float m_musicVolume = .6f;
    AudioSource m_musicSource;
    void Awake()
    {
        instance = this;
        m_musicMixer = new UnityEngine.Audio.AudioMixerGroup();
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.clip = AudioClip.Create("ambient", 8000 * 60, 1, 8000, false);
        m_musicSource.loop = true;
        m_musicSource.Play();
    }
    void Update() => UpdateMusic(Time.deltaTime);
    void UpdateMusic(float dt) => m_musicSource.volume = m_musicVolume * m_masterMusicVolume;
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public static float m_sfxVolume = 1f;
    void Awake() => instance = this;
    public static float GetSFXVolume() => m_sfxVolume;
}

public static class Cover
{
    /// <summary>
    /// Every point gets zero cover and no roof here, whereas the game measures these with raycasts.
    /// </summary>
    public static void GetCoverForPoint(Vector3 point, out float coverPercentage, out bool underRoof, float minDistance = .5f) { coverPercentage = 0; underRoof = false; }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads }
    [Serializable] public class Requirement { public ItemDrop m_resItem; public int m_amount = 1, m_amountPerLevel; public bool m_recover = true; }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = Array.Empty<Requirement>();
}
public class PieceTable : ScriptableObject { public List<GameObject> m_pieces = new(); }
public class Sign : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class UITooltip : MonoBehaviour { }
public class MeleeWeaponTrail : MonoBehaviour { }
public class Chair : MonoBehaviour
{
    public bool m_inShip;
    public Transform m_attachPoint;
    bool IsInUse() => Player.GetAllPlayers().Any(p => m_attachPoint && Vector3.Distance(p.transform.position, m_attachPoint.position) < .1f);
}

public class HitData { public Vector3 m_point; }

[Serializable]
public class DropTable
{
    [Serializable] public class DropData { public GameObject m_item; public int m_stackMin = 1, m_stackMax = 1; }
    public List<DropData> m_drops = new();
    internal void Drop(Vector3 at)
    {
        foreach (var d in m_drops)
        {
            var drop = UnityEngine.Object.Instantiate(d.m_item, at + Vector3.up * .5f, Quaternion.identity).GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = d.m_stackMin;
            ItemDrop.OnCreateNew(drop, false);
        }
    }
}

/// <summary>Hitting a rock (MineRock5) breaks one area and drops its ore.</summary>
public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new();
    public void Damage(HitData hit) => DamageArea(0, hit);
    bool DamageArea(int hitAreaIndex, HitData hit) { m_dropItems.Drop(hit.m_point); ZNetScene.instance.Destroy(gameObject); return true; }
}
public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new();
    public void Damage(HitData hit) => RPC_Hit(ZDOMan.GetSessionID(), hit, 0);
    void RPC_Hit(long sender, HitData hit, int hitAreaIndex) { m_dropItems.Drop(hit.m_point); ZNetScene.instance.Destroy(gameObject); }
}
public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
    public DropTable m_dropWhenDestroyed = new();
    public void Damage(HitData hit) => Destroy(hit.m_point, Vector3.zero);
    void Destroy(Vector3 hitPoint, Vector3 hitDir)
    {
        if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        m_dropWhenDestroyed.Drop(transform.position);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class ShipControlls : MonoBehaviour, Interactable
{
    long m_user;
    public long GetUser() => m_user;
    /// <summary>Takes the helm, or lets go of it.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character is not Player p) return false;
        m_user = m_user == p.GetPlayerID() ? 0 : p.GetPlayerID();
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A ship: players within its deck radius are aboard; its sail takes the world's wind.</summary>
public class Ship : MonoBehaviour
{
    public ShipControlls m_shipControlls;
    public float m_deckRadius = 4f;
    public Vector3 m_sailDirection, m_sailForce;
    List<Player> m_players = new();
    void FixedUpdate()
    {
        m_players = Player.GetAllPlayers().Where(p => Vector3.Distance(p.transform.position, transform.position) <= m_deckRadius).ToList();
        UpdateSail(Time.fixedDeltaTime);
        m_sailForce = GetSailForce(1f, Time.fixedDeltaTime);
    }
    public float GetWindAngle()
    {
        Vector3 wind = transform.InverseTransformDirection(EnvMan.instance.GetWindDir());
        return Mathf.Atan2(wind.x, wind.z) * Mathf.Rad2Deg;
    }
    public float GetWindAngleFactor() => Mathf.Clamp01(Vector3.Dot(EnvMan.instance.GetWindDir(), transform.forward) * .5f + .5f);
    public void UpdateSail(float dt) => m_sailDirection = EnvMan.instance.GetWindDir();
    public Vector3 GetSailForce(float sailSize, float dt) => EnvMan.instance.GetWindDir() * (EnvMan.instance.GetWindIntensity() * sailSize * GetWindAngleFactor());
}
