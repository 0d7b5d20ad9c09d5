/*
 * Adds a buildable sign that invites the merchant, client logic that asks for a camp at a nearby
 * sign, and a component that shows arrival greetings. Register clones the game's sign, lifts it
 * onto a post, adds a beetle emblem cut from the merchant's backpack texture and registers it on
 * the hammer. Placed signs join a static set. RequestCamp, limited to one probe every 1.8 s,
 * checks nearby signs nearest first, tries seat and arrival points in turn and sends the first
 * route that reaches its seat through the TM.BeetleCamp RPC. MerchantArrival reads ZDO timestamps
 * to show a one-time arrival greeting and in-world toast captions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace TravelingMerchant;

public sealed class BeetleSign : MonoBehaviour, Hoverable
{
  internal const string Name = "BeedleBeetleSign";
  /// <summary>
  /// Filled in Awake and emptied in OnDestroy. RequestCamp also skips destroyed, inactive or
  /// invalid entries.
  /// </summary>
  static readonly HashSet<BeetleSign> placed = [];
  static float nextProbe;
  /// <summary>
  /// Grows with each sign probed, so successive probes start on a different seat.
  /// </summary>
  static int probeTurn;
  ZNetView view;
  void Awake()
  {
    view = GetComponent<ZNetView>();
    placed.Add(this);
  }
  void OnDestroy() => placed.Remove(this);

  /// <summary>
  /// The seat is 2.5 units in front of the sign.
  /// </summary>
  internal static Vector3 Seat(ZDO sign) => sign.GetPosition() + sign.GetRotation() * Vector3.forward * 2.5f;
  /// <summary>
  /// The fire must have fuel and its prefab hash must match one of three fire prefabs.
  /// </summary>
  internal static bool ValidFire(ZDO fire) => fire.GetFloat("fuel") > 0f
    && (fire.GetPrefab() == "fire_pit".GetStableHashCode() || fire.GetPrefab() == "bonfire".GetStableHashCode()
      || fire.GetPrefab() == "hearth".GetStableHashCode());
  /// <summary>
  /// First throws if the merchant prefab has no renderer with this name.
  /// </summary>
  static Texture2D EmblemTexture() => (Texture2D)Plugin.BeedleAssets.LoadAsset<GameObject>("Assets/BeedleBuilt/Beedle.prefab")
    .GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "Flyer__Mt_BackPack_02").sharedMaterial.mainTexture;
  internal static void Register()
  {
    GameObject sign = PrefabManager.Instance.GetPrefab("sign");
    if (!sign) throw new InvalidOperationException("Missing native sign prefab");
    GameObject original = PrefabManager.Instance.CreateClonedPrefab(Name, sign);
    // Kept inactive while it is edited and switched back on at the end of Register.
    original.SetActive(false);
    // Removing the Sign components and hiding the text keeps it from acting as a text sign.
    foreach (Sign pickText in original.GetComponentsInChildren<Sign>(true)) DestroyImmediate(pickText);
    foreach (TMP_Text text in original.GetComponentsInChildren<TMP_Text>(true)) text.gameObject.SetActive(false);
    // Child transforms, a copied mesh and the box colliders are all raised 1.1 units, so the board
    // sits on the post.
    foreach (Transform part in original.transform) part.localPosition += Vector3.up * 1.1f;
    MeshFilter shape = original.GetComponent<MeshFilter>();
    if (shape && shape.sharedMesh)
    {
      // The mesh is copied so the native sign's shared mesh keeps its vertices.
      Mesh mesh = UnityEngine.Object.Instantiate(shape.sharedMesh);
      mesh.vertices = mesh.vertices.Select(v => v + Vector3.up * 1.1f).ToArray();
      mesh.RecalculateBounds();
      shape.sharedMesh = mesh;
    }
    foreach (BoxCollider collider in original.GetComponents<BoxCollider>())
      collider.center += Vector3.up * 1.1f;
    Material wood = sign.GetComponentsInChildren<MeshRenderer>(true)
      .First(r => r.sharedMaterial).sharedMaterial;
    // A cube 1.1 tall centered at 0.55 reaches from the ground to the raised board.
    GameObject post = GameObject.CreatePrimitive(PrimitiveType.Cube);
    post.name = "BeetleSignPost";
    post.layer = original.layer;
    post.transform.SetParent(original.transform, false);
    post.transform.localPosition = new(0f, .55f, 0f);
    post.transform.localScale = new(.12f, 1.1f, .12f);
    post.GetComponent<Renderer>().sharedMaterial = wood;
    Transform emblem = new GameObject("BeetleEmblem").transform;
    emblem.SetParent(original.transform, false);
    emblem.localPosition = new Vector3(0f, 1.1f, .065f);
    if (!Plugin.Dedicated)
    {
      Texture2D source = EmblemTexture();
      Material cutout = new(sign.GetComponentsInChildren<Renderer>(true)
        .First(r => r.sharedMaterial && r is MeshRenderer).sharedMaterial) {
        mainTexture = source,
        color = Color.white
      };
      // Crops the emblem from the texture. Register uses the same rectangle for the icon, so a
      // 1024-pixel texture gives a crop at (604.16, 486.4) that is 409.6 by 532.48 pixels.
      cutout.mainTextureScale = new(.4f, .52f);
      cutout.mainTextureOffset = new(.59f, .475f);
      // One quad on each face, 0.015 off the center, with the back quad turned 180° so the emblem
      // shows from both sides. Their colliders are removed.
      foreach (int side in new[] { -1, 1 })
      {
        GameObject mark = GameObject.CreatePrimitive(PrimitiveType.Quad);
        mark.name = "OriginalBeetleMark";
        mark.transform.SetParent(emblem, false);
        mark.transform.localPosition = new(0f, 0f, side * .015f);
        mark.transform.localRotation = Quaternion.Euler(0f, side > 0 ? 180f : 0f, 0f);
        mark.transform.localScale = new(.34f, .44f, 1f);
        mark.GetComponent<Renderer>().sharedMaterial = cutout;
        DestroyImmediate(mark.GetComponent<Collider>());
      }
    }
    original.AddComponent<BeetleSign>();
    CustomPiece piece = new(original, false, new PieceConfig {
      Name = "Beedle's Beetle Sign",
      Description = "Place this sign to invite Beedle. No campfire needed. Leave open space in front. He stays until this sign is destroyed.",
      PieceTable = "Hammer",
      Category = "Furniture",
      Requirements = [new("Wood", 10, 0, true), new("Resin", 2, 0, true)]
    });
    if (!Plugin.Dedicated)
    {
      Texture2D source = EmblemTexture();
      piece.Piece.m_icon = Sprite.Create(source,
        new(source.width * .59f, source.height * .475f, source.width * .4f, source.height * .52f), new(.5f, .5f));
    }
    PieceManager.Instance.AddPiece(piece);
    original.SetActive(true);
  }
  internal static void RequestCamp(ZRoutedRpc rpc)
  {
    // Nothing is requested without an RPC, a local player or pathfinding, or while any
    // MerchantBody exists.
    if (rpc == null || !Player.m_localPlayer || !Pathfinding.instance
      || UnityEngine.Object.FindObjectsByType<MerchantBody>(FindObjectsSortMode.None).Length > 0)
      return;
    if (Time.time < nextProbe) return;
    nextProbe = Time.time + 1.8f;
    Player player = Player.m_localPlayer;
    foreach (BeetleSign sign in placed.Where(s => s && s.gameObject.activeInHierarchy && s.view && s.view.IsValid()
      && Vector3.Distance(s.transform.position, player.transform.position) < 60f)
      .OrderBy(s => Vector3.Distance(s.transform.position, player.transform.position)))
    {
      // At most eight candidate seats for each sign.
      Vector3[] seats = [.. BeedleGround.Seats(sign.view.GetZDO(), sign.transform.position).Take(8)];
      int first = probeTurn++;
      for (int tries = 0; tries < 8 && seats.Length > 0; tries++)
      {
        // Each probe steps eight positions through the seat-and-direction sequence, so it tries
        // all eight 45° directions of one seat and the next probe moves to the next seat. For
        // example, with first = 3 and three seats, tries 2 gives (26 % 24) = 2, which is seat 0 at
        // direction 2.
        int sequence = (first * 8 + tries) % (seats.Length * 8);
        Vector3 seat = seats[sequence / 8];
        int ringIndex = sequence % 8;
        // The radius cycles through SpawnDistance, +3 and +6 by direction index.
        float ring = Plugin.SpawnDistance.Value + (ringIndex % 3) * 3f;
        Vector3 arrival = seat + Quaternion.Euler(0f, ringIndex * 45f, 0f) * Vector3.forward * ring;
        bool land = ZoneSystem.instance.GetGroundHeight(arrival, out float ground);
        if (!land) continue;
        arrival.y = ground;
        if (!MerchantNavigation.Find(arrival, seat, out List<Vector3> route)) continue;
        // The route must end within 0.3 units of the seat, measured horizontally.
        if (Vector3.ProjectOnPlane(route.Last() - seat, Vector3.up).magnitude > .3f) continue;
        // The package holds the sign's id, an empty fire id, the seat, the waypoint count and then
        // each waypoint.
        ZPackage package = new();
        package.Write(sign.view.GetZDO().m_uid);
        package.Write(ZDOID.None);
        package.Write(seat);
        package.Write(route.Count);
        foreach (Vector3 waypoint in route) package.Write(waypoint);
        rpc.InvokeRoutedRPC("TM.BeetleCamp", package);
        return;
      }
      // Reached only when all eight tries fail. The loop then moves on to the next sign.
      if (Plugin.Diagnostics.Value)
        Plugin.Instance.LogWarning("Beetle sign: waiting for a flat, accessible place to sit.");
    }
  }
  public string GetHoverName() => "Beedle's Beetle Sign";
  public float GetHoverOffset() => 0f;
  public string GetHoverText() => GetHoverName() + "\nPlace the sign to invite Beedle. No campfire needed. He stays until the sign is removed.";
}

public sealed class MerchantArrival : MonoBehaviour
{
  static readonly MethodInfo Inworld = AccessTools.Method(typeof(Chat), "AddInworldText");
  public bool Announced { get; private set; }
  public int ToastAnnouncements { get; private set; }
  public string ToastCaption { get; private set; } = "";
  /// <summary>
  /// Seeded in Awake from the stored stamp so a toast from before the object loaded is not shown.
  /// </summary>
  float lastToast;
  void Awake()
  {
    ZNetView view = GetComponent<ZNetView>();
    if (view && view.IsValid()) lastToast = view.GetZDO().GetFloat("tm.toast");
  }
  void CheckToastCaption()
  {
    if (Plugin.Dedicated || !Chat.instance || !Player.m_localPlayer) return;
    ZNetView view = GetComponent<ZNetView>();
    if (!view || !view.IsValid()) return;
    float stamp = view.GetZDO().GetFloat("tm.toast");
    if (stamp <= lastToast) return;
    // The stamp is recorded before the age and distance checks, so a stale or distant toast is
    // used up and not shown later.
    lastToast = stamp;
    if (Server.Now - stamp > 2d ||
      Vector3.Distance(Player.m_localPlayer.transform.position,
        transform.position) > 25f) return;
    UserInfo info = UserInfo.GetLocalUser();
    info.Name = "Beedle";
    Inworld.Invoke(Chat.instance, [null, -9187343L, transform.position + Vector3.up * 1.7f,
      Talker.Type.Normal, info, "Beedle\nSkål!"]);
    // Looks up the text just added under the same id to center it and keep its caption.
    object world = AccessTools.Method(typeof(Chat), "FindExistingWorldText")
      .Invoke(Chat.instance, [-9187343L]);
    var field = (TextMeshProUGUI)AccessTools.Field(world.GetType(), "m_textMeshField").GetValue(world);
    field.alignment = TextAlignmentOptions.Center;
    ToastCaption = field.text;
    ToastAnnouncements++;
  }
  void Update()
  {
    CheckToastCaption();
    if (Announced || Plugin.Dedicated || !Chat.instance || !Player.m_localPlayer
      || Player.m_localPlayer.InIntro()) return;
    ZNetView view = GetComponent<ZNetView>();
    if (!view || !view.IsValid()) return;
    ZDO data = view.GetZDO();
    double started = Server.Now - data.GetFloat("tm.start");
    // After 10 s the greeting is marked done without being shown.
    if (started > 10d) { Announced = true; return; }
    // A negative age or a player more than 100 units away only delays the greeting until the 10 s
    // limit.
    if (started < 0 || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > 100f)
      return;
    UserInfo info = UserInfo.GetLocalUser();
    info.Name = "Beedle";
    Vector3 position = data.GetVec3("tm.home", transform.position) + Vector3.up * 2f;
    Chat.instance.AddString("<color=#ffd479>Beedle: I've arrived!</color>");
    // Resetting the hide timer brings the chat panel into view for the arrival line.
    AccessTools.Field(typeof(Chat), "m_hideTimer").SetValue(Chat.instance, 0f);
    // Shouted 2 units above tm.home, or above the merchant's own position when tm.home is not set.
    Inworld.Invoke(Chat.instance, [null, -9187341L, position, Talker.Type.Shout, info, "Hello!"]);
    Announced = true;
  }
}
