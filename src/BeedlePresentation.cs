/*
 * Poses the merchant model on the client each frame from fields stored in its ZDO. Tick reloads
 * the cached route when its revision or direction changes and turns server time into walking or
 * departure progress. It then places the host on the path, or at a seat, trade spot or pause spot,
 * with frame-rate independent smoothing. Eased reach, tray and sitting weights go to BeedlePose
 * together with blink and speech values, and a smoothed head and neck turn toward a nearby player
 * is added on top of the pose. The lantern light and its emissive tint follow darkness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace TravelingMerchant;

internal sealed class BeedlePresentation
{
  static readonly int Emission = Shader.PropertyToID("_EmissionColor");
  readonly Transform host;
  readonly Transform model;
  readonly BeedlePose pose;
  /// <summary>
  /// Whether the cached path was flipped for the trip back; Tick compares it with tm.leave to spot
  /// a change of direction.
  /// </summary>
  bool reversed;
  readonly Light lamp;
  readonly Renderer lampMesh;
  float nextBlink;
  internal float AttentionYaw { get; private set; }
  internal float AttentionPitch { get; private set; }
  internal float LeftSole => pose.LeftSole;
  internal float RightSole => pose.RightSole;
  internal float TableGap => pose.TableGap;
  internal float TableSlope => pose.TableSlope;
  internal float HandContactError => pose.HandContactError;
  internal bool LampOn => lamp && lamp.enabled;

  internal string Motion { get; private set; } = "StandingIdle";
  /// <summary>
  /// Starting far in the past makes BlinkAt return 0 until the first scheduled blink.
  /// </summary>
  float blinkStarted = -10f;

  /// <summary>
  /// A 0.24 s blink envelope that rises to 1 by 0.085 s and falls back over 0.155 s. For example, t
  /// = 0.1625 is halfway down the fall and gives 0.5. Any t outside 0–0.24 gives 0.
  /// </summary>
  static float BlinkAt(float t)
  {
    if (t is < 0f or > .24f) return 0f;
    return t < .085f ? Mathf.SmoothStep(0f, 1f, t / .085f) : 1f - Mathf.SmoothStep(0f, 1f, (t - .085f) / .155f);
  }
  internal float BlinkAmount => pose.BlinkAmount;
  internal float SpeechAmount => pose.SpeechAmount;

  /// <summary>
  /// Gives 0 when the target is behind (z below -0.4) or the look vector is near zero. Otherwise it
  /// gives the horizontal angle, clamped to ±14° while walking and ±42° otherwise, so a look of
  /// (1,0,1) at 45° becomes 14 or 42.
  /// </summary>
  internal static float LookYaw(Vector3 look, bool walking)
  {
    return look.z < -.4f || look.sqrMagnitude < .001f ? 0f
      : Mathf.Clamp(Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, walking ? -14f : -42f, walking ? 14f : 42f);
  }

  List<Vector3> path = [];
  /// <summary>
  /// Set to -1 so the first Tick reloads the path unless the stored revision is also -1.
  /// </summary>
  int routeRevision = -1;

  internal BeedlePresentation(Transform host)
  {
    this.host = host;
    GameObject prefab = Plugin.BeedleAssets.LoadAsset<GameObject>("Assets/BeedleBuilt/Beedle.prefab");
    model = UnityEngine.Object.Instantiate(prefab, host, false).transform;
    model.localRotation = Quaternion.Euler(0f, 180f, 0f);
    pose = new BeedlePose(host, model);
    lampMesh = model.GetComponentsInChildren<SkinnedMeshRenderer>().First(s => s.name == "Lantern_Lamp__Mt_Lanthanum");
    // The material is copied so that the emission keyword and the later destroy in Dispose touch
    // only this instance.
    lampMesh.material = new Material(lampMesh.sharedMaterial);
    lampMesh.material.EnableKeyword("_EMISSION");
    GameObject lampObject = new("BeedleLanternGlow");
    lamp = lampObject.AddComponent<Light>();
    // Parented to the lantern bone so the glow follows the animated lantern. It stays off until
    // Tick finds it dark.
    lamp.transform.SetParent(pose.Bone("Lantern_2"), false);
    lamp.type = LightType.Point;
    lamp.color = new Color(1f, .68f, .32f);
    lamp.intensity = .6f;
    lamp.range = 3.5f;
    lamp.shadows = LightShadows.None;
    lamp.enabled = false;
  }

  internal void Dispose()
  {
    pose.Dispose();
    if (lampMesh) UnityEngine.Object.Destroy(lampMesh.material);
  }

  /// <summary>
  /// Clamps before smoothing, so (age - start) / duration gives 0 before start and 1 after start +
  /// duration.
  /// </summary>
  static float Ease(float x) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(x));

  readonly MaterialPropertyBlock glow = new();

  /// <summary>
  /// Returns false when the route has fewer than two points. Otherwise it returns true until
  /// tm.leave is set.
  /// </summary>
  internal bool Tick(ZDO data, float speech = 0f)
  {
    bool returning = data.GetFloat("tm.leave") > 0f;
    if (routeRevision != data.GetInt("tm.routeRevision") || returning != reversed)
    {
      path = Server.ReadPath(data);
      routeRevision = data.GetInt("tm.routeRevision");
      reversed = returning;
      // Reversing the path makes departure distance count from the seat back along the arrival
      // route.
      if (returning) path.Reverse();
    }
    if (path.Count < 2) return false;
    float pause = data.GetFloat("tm.pause"), walk = data.GetFloat("tm.walk");
    // Seconds since tm.start with the paused time taken out.
    float activeAge = (float)(Server.Now - data.GetFloat("tm.start")) - pause;
    bool abort = data.GetBool("tm.abort");
    bool paused = data.GetBool("tm.paused");
    float departAge = returning ? (float)(Server.Now - data.GetFloat("tm.leave")) - pause : 0f;
    // This is the wait at the seat before walking off. An aborted visit uses tm.returnDelay, which
    // falls back to FarewellSeconds.
    float departure = abort
      ? data.GetFloat("tm.returnDelay", MerchantVisit.FarewellSeconds)
      : MerchantMotion.DepartureFor(data);
    float age = activeAge - walk;
    // On arrival he walks while activeAge is below the walk duration. On the way back he walks
    // once the departure wait has passed.
    bool walking = returning ? departAge >= departure : activeAge < walk;
    // For example, departAge 10 with departure 4 at speed 2 gives 12 units along the reversed
    // path.
    float distance = (returning ? Mathf.Max(0f, departAge - departure)
      : Mathf.Max(0f, activeAge)) * MerchantMotion.SpeedFor(data);
    Vector3 point = Server.Along(path, distance, out Vector3 tangent);
    if (!walking)
    {
      point = data.GetVec3("tm.seat", point);
      tangent = data.GetQuaternion("tm.rotation", Quaternion.identity) * Vector3.forward;
    }
    bool interacting = data.GetBool("tm.interact");
    bool trading = data.GetBool("tm.tradeStanding");
    float lastInteract = data.GetFloat("tm.resumeAt");
    float interactAge = lastInteract > 0f ? (float)(Server.Now - lastInteract) : 100f;
    // With no resume stamp, interactAge is set to 100. The trade spot is held for 2.2 s after
    // tm.resumeAt so the tray can be stowed.
    bool transitioning = interacting || interactAge < 2.2f;
    if (transitioning)
    {
      point = data.GetVec3("tm.tradeSpot", point);
      tangent = data.GetQuaternion("tm.tradeFace", Quaternion.identity) * Vector3.forward;
      walking = false;
      // Trading overrides a pause.
      paused = false;
    }
    else if (paused)
      point = data.GetVec3("tm.pausePosition", data.GetPosition());
    point.y = BeedleGround.Height(point, point.y);
    // Closes 1 - e^(-12·dt) of the gap each frame, which is about 18% at 60 fps, whatever the
    // frame rate.
    float visualSmoothing = 1f - Mathf.Exp(-Time.deltaTime * 12f);
    Vector3 next = Vector3.Lerp(host.position, point, visualSmoothing);
    // The ground is sampled again at the smoothed position, with the target height as the
    // fallback.
    next.y = BeedleGround.Height(next, point.y);
    host.position = next;
    // A near-zero tangent is skipped because LookRotation has no direction to use.
    if (tangent.sqrMagnitude > .001f)
      host.rotation = Quaternion.Slerp(host.rotation,
        Quaternion.LookRotation(tangent), 1f - Mathf.Exp(-Time.deltaTime * 5f));
    float sitting = 0f, tray = 0f, reach = 0f;
    Motion = paused ? "StandingIdle" : walking ? "Walk" : "StandingIdle";
    // Reach runs from 0.15 s to 1.05 s after tm.interactAt and the tray from 1 s to 2.4 s. Once
    // the interaction ends, the tray retracts over 1.4 s and then reach over the next 0.7 s.
    if (transitioning && trading)
    {
      float interactingAge = (float)(Server.Now - data.GetFloat("tm.interactAt"));
      reach = Ease((interactingAge - .15f) / .9f);
      tray = Ease((interactingAge - 1f) / 1.4f);
      if (!interacting)
      {
        tray = 1f - Ease(interactAge / 1.4f);
        reach = 1f - Ease((interactAge - 1.4f) / .7f);
      }
      Motion = tray > .99f ? "StandingTrade" : interacting ? "RetrieveTray" : "StowTray";
    }
    else if (!walking && !paused && !abort)
    {
      if (returning)
      {
        // Undoes the arrival in reverse order: stand up over 0–1.8 s, tray 1.8–3.5 s, reach
        // 3.5–4.4 s.
        sitting = 1f - Ease(departAge / 1.8f);
        tray = 1f - Ease((departAge - 1.8f) / 1.7f);
        reach = 1f - Ease((departAge - 3.5f) / .9f);
      }
      else
      {
        // After the walk ends: reach over 0.45–1.4 s, tray over 1.4–3 s, sit over 3–4.8 s.
        reach = Ease((age - .45f) / .95f);
        tray = Ease((age - 1.4f) / 1.6f);
        sitting = Ease((age - 3f) / 1.8f);
      }
      Motion = sitting > .99f ? "SeatedIdle"
        : tray > .99f ? (returning ? "StandUp" : "SitDown")
        : reach > .05f ? "RetrieveTray" : "StandingIdle";
    }
    if (Time.time >= nextBlink)
    {
      blinkStarted = Time.time;
      // The next blink comes after a random gap of 2.8–5.4 s.
      nextBlink = Time.time + UnityEngine.Random.Range(2.8f, 5.4f);
    }
    // The pose is applied first so the look rotations below are added onto the posed bones.
    pose.Apply(new BeedlePoseFrame {
      Speech = speech,
      Blink = BlinkAt(Time.time - blinkStarted),
      Sitting = sitting,
      Tray = tray,
      Reach = reach,
      Walking = walking && !paused,
      Distance = distance,
      Time = (float)Server.Now,
      Delta = Time.deltaTime
    }, BeedleGround.Height);

    // The nearest player within 5 units is used. With none, the look stays straight ahead.
    Player watching = Player.GetClosestPlayer(host.position, 5f);
    Transform head = pose.Bone("Head");
    Vector3 look = watching
      ? host.InverseTransformDirection(watching.GetEyePoint() - head.position) : Vector3.forward;
    float yaw = LookYaw(look, walking);
    // The negated elevation angle, clamped to ±12°, and 0 when the target is behind.
    float pitch = look.z > -.4f
      ? Mathf.Clamp(-Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg, -12f, 12f)
      : 0f;
    AttentionYaw = Mathf.Lerp(AttentionYaw, yaw, 1f - Mathf.Exp(-Time.deltaTime * 3f));
    AttentionPitch = Mathf.Lerp(AttentionPitch, pitch, 1f - Mathf.Exp(-Time.deltaTime * 3f));
    Transform neck = pose.Bone("Neck");
    // The neck takes 30% of the yaw and the head 70%, which adds up to the full AttentionYaw. Only
    // the head pitches.
    neck.rotation = Quaternion.AngleAxis(AttentionYaw * .3f, host.up) * neck.rotation;
    head.rotation = Quaternion.AngleAxis(AttentionYaw * .7f, host.up)
      * Quaternion.AngleAxis(AttentionPitch, host.right) * head.rotation;
    bool dark = EnvMan.instance && !EnvMan.IsDaylight();
    lamp.enabled = dark;
    // A property block tints the renderer without changing the copied material.
    glow.SetColor(Emission, dark ? new Color(1.8f, 1.1f, .35f) : Color.black);
    lampMesh.SetPropertyBlock(glow);
    return !returning;
  }
}
