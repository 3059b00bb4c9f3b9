/*
 * Moves a sprite from a start point to a target along a straight line lifted by a parabolic arc,
 * spawning fly effects at launch and hit effects on landing. Init turns the data model's prefab
 * and emitter strings into addon descriptors; Fire then fixes the end points, and SetState drives
 * the stages Fired, Landed, WaitForParticles and Destroyed. Update advances the flight on the
 * world clock and may pass several stages in one frame. Spawned effects are kept as records, so
 * the object is destroyed only after their particles and beams stop.
 */
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour
{
  public float speed; // units per second
  public float arcHeight; // Larger is higher.
  public bool stopAtTarget; // Projectile will freeze on target until its particles expire

  public Transform tumbleTransform; // Transform to apply tumbling effect to
  public float tumbleRate = 1f; // Number of revolutions per second to spin
  public GameObject hitPrefab; // Prefab to instantiate on hit
  public float hitPrefabOffset = 5f; // Distance back in Z to create hit prefab
  public GameObject flyPrefab; // Prefab to instantiate straight on this 2D projectile
  public Vector2 flyPrefabOffset;

  public delegate void OnLand();
  public OnLand onLand;

  /// <summary>
  /// Returns null for a null model; otherwise names the object after the model's id and configures
  /// it through Init.
  /// </summary>
  public static Projectile Create(MProjectile mproj, string strSprite = null)
  {
    if (mproj == null)
    {
      return null;
    }

    Projectile proj = Create(mproj.id);
    Init(proj, mproj, strSprite);
    return proj;
  }

  static void Init(Projectile proj, MProjectile mproj, string strSprite)
  {
    if (mproj != null)
    {
      proj.speed = mproj.speed;
      proj.arcHeight = mproj.arcHeight;
      proj.stopAtTarget = true;
      proj.tumbleTransform = proj.transform;
      // The model rate is divided by 360 here and multiplied back in UpdateTumbler, so the value
      // stays in degrees per second of spin.
      proj.tumbleRate = mproj.tumbleRate / 360f;

      // Pass 0 handles fly effects and pass 1 hit effects.
      for (int i = 0; i < 2; i++)
      {
        string strPrefab = (i == 0) ? mproj.flyPrefab : mproj.hitPrefab;
        Addon addon = (i == 0) ? Addon.Fly : Addon.Hit;

        // Basic prefab
        if (!string.IsNullOrEmpty(strPrefab))
        {
          // The prefab string is 'name,x,y,z' with optional integer offsets that default to 0; a
          // non-integer offset makes Parse throw.
          string[] saPrefab = strPrefab.Split(new char[] { ',' });
          GameObject goPrefab = PrefabLoader.Load<GameObject>("prefabs/" + saPrefab[0]);
          if (goPrefab != null)
          {
            int nOffsetX = saPrefab.Length > 1 ? System.Int32.Parse(saPrefab[1]) : 0;
            int nOffsetY = saPrefab.Length > 2 ? System.Int32.Parse(saPrefab[2]) : 0;
            int nOffsetZ = saPrefab.Length > 3 ? System.Int32.Parse(saPrefab[3]) : 0;
            proj.AddAddon(addon, null, goPrefab, nOffsetX, nOffsetY, nOffsetZ);
          }
        }
        
        // Particle emitters
        string strBaseEmitter = (i == 0) ? "flyemitter" : "hitemitter";
        // Reads up to eleven keys per pass, such as flyemitter, flyemitter1 through flyemitter10;
        // a missing Z offset defaults to hitPrefabOffset.
        for (int ii = 0; ii <= 10; ii++)
        {
          string strEmitter = strBaseEmitter;
          if (ii > 0)
          {
            strEmitter += ii.ToString();
          }
          string strEmitterInfo = mproj.GetString(strEmitter, null);
          if (!string.IsNullOrEmpty(strEmitterInfo))
          {
            string[] saInfo = strEmitterInfo.Split(new char[] { ',' });
            float nOffsetX = saInfo.Length > 1 ? int.Parse(saInfo[1]) : 0;
            float nOffsetY = saInfo.Length > 2 ? int.Parse(saInfo[2]) : 0;
            float nOffsetZ = saInfo.Length > 3 ? int.Parse(saInfo[3]) : proj.hitPrefabOffset;
            proj.AddAddon(addon, saInfo[0], null, nOffsetX, nOffsetY, nOffsetZ);
          }
        }
      }
    }

    SpriteRenderer rend = proj.GetComponent<SpriteRenderer>();
    string strSpriteDefault = (mproj != null) ? mproj.sprite : null;
    // A non-empty sprite argument overrides the model's sprite; alpha is 1 when there is no model.
    string strSpriteName = !string.IsNullOrEmpty(strSprite) ? strSprite : strSpriteDefault;
    rend.sprite = SpriteLoader.SpriteCenteredForName(strSpriteName);
    rend.color = rend.color.WithAlpha((mproj != null) ? mproj.alpha : 1f);
  }

  public static Projectile Create(string strName)
  {
    // The SpriteRenderer added here is the one Init looks up.
    GameObject goNew = new GameObject(strName, typeof(Projectile), typeof(DepthSortingElement), typeof(SpriteRenderer));
    return goNew.GetComponent<Projectile>();
  }

  /// <summary>
  /// Positions given as transforms are read once on entering Fired; the projectile does not follow
  /// them during flight.
  /// </summary>
  public void Fire(Vector3 posFrom, Vector3 posTo)
  {
    m_posFrom = posFrom;
    m_posTo = posTo;
    SetState(State.Fired);
  }

  public void Fire(Transform xfmFrom, Vector3 posTo)
  {
    m_xfmFrom = xfmFrom;
    m_posTo = posTo;
    SetState(State.Fired);
  }

  public void Fire(Transform xfmFrom, Transform xfmTo)
  {
    m_xfmFrom = xfmFrom;
    m_xfmTo = xfmTo;
    SetState(State.Fired);
  }

  private void AddAddon(Addon addon, string strEmitter, GameObject gobj, float x, float y, float z)
  {
    AddonDesc desc = new AddonDesc();
    desc.addon = addon;
    desc.strEmitter = strEmitter;
    desc.gobj = gobj;
    desc.offset.x = x; desc.offset.y = y; desc.offset.z = z;
    // The descriptor list is created on first use; descriptors are spawned only later, by
    // CreateAddons.
    if (m_aryDesc == null) m_aryDesc = new List<AddonDesc>();
    m_aryDesc.Add(desc);
  }

  private void CreateAddons(Addon addon)
  {
    if (m_aryDesc == null)
      return;

    for (int i = 0; i < m_aryDesc.Count; i++)
    {
      AddonDesc desc = m_aryDesc[i];
      if (desc.addon != addon)
        continue;

      GameObject goNew = null;
      // A named emitter becomes a beam or sprite particle object parented at its offset, and an
      // error is logged when the name is unknown; otherwise a prefab is instantiated.
      if (!string.IsNullOrEmpty(desc.strEmitter))
      {
        MParticleSystem psys = ModelManager.GetPsys(desc.strEmitter);
        if (psys != null)
        {
          if (psys.isBeam)
          {
            goNew = new GameObject(desc.strEmitter, typeof(BeamEmitter2), typeof(DepthSortingElement));
            goNew.GetComponent<BeamEmitter2>().Init(psys);
          }
          else
          {
            goNew = new GameObject(desc.strEmitter, typeof(SpriteParticle), typeof(DepthSortingElement));
            goNew.GetComponent<SpriteParticle>().Init(psys);
          }
          goNew.GetComponent<DepthSortingElement>().depthGroup = DepthSortingElement.DepthGroup.Elements;
          goNew.transform.SetParent(transform, false);
          goNew.transform.localPosition = desc.offset;
        }
        else
        {
          MEvalContext.LogErrorStatic("Can't find particle emitter [" + desc.strEmitter + "] for particle [" + gameObject.name + "].");
        }
      }
      else if (desc.gobj != null)
      {
        goNew = Object.Instantiate(desc.gobj);
      }

      if (goNew != null)
      {
        AddonRecord rec = new AddonRecord();
        rec.gobj = goNew;
        rec.psys = rec.gobj.GetComponent<ParticleSystem>();
        rec.spart = rec.gobj.GetComponent<SpriteParticle>();
        rec.beam = rec.gobj.GetComponent<BeamEmitter2>();
        rec.isLocal = (rec.spart != null) && rec.spart.simulateLocal;

        // Fly effects ride with the projectile, keeping their world offset and rotation for
        // UpdateTumbler; hit effects are placed at the target, pulled toward the camera by the Z
        // offset.
        if (addon == Addon.Fly)
        {
          goNew.transform.SetParent(transform, false);
          rec.euler = goNew.transform.eulerAngles;
          rec.dPosWorld = transform.TransformVector(goNew.transform.localPosition);
          rec.dPosLocal = desc.offset;
        }
        else
        {
          goNew.transform.SetParent(transform, true);
          Vector3 forward = -Vector3.forward;
          Camera cam = UpRender.worldCamera;
          if (cam != null)
            forward = -cam.transform.forward;
          goNew.transform.position = m_posTo + forward * desc.offset.z;
          rec.dPosWorld = Vector3.zero;
          rec.dPosLocal = goNew.transform.localPosition;
          rec.euler = goNew.transform.eulerAngles;
        }

        if (rec.beam != null)
        {
          // Beams are detached and spanned from the start to the target in their own space; the
          // first one gates landing in Update.
          rec.beam.transform.SetParent(null);
          rec.beam.transform.position = m_posFrom;
          rec.beam.startPosition = rec.beam.transform.InverseTransformPoint(m_posFrom);
          rec.beam.endPosition = rec.beam.transform.InverseTransformPoint(m_posTo);
          rec.beam.Trigger();

          if (m_beamFirst == null)
          {
            m_beamFirst = rec.beam;
          }
        }

        AddRecord(rec);
      }
    }
  }

  private void ClearAddons()
  {
    m_aryDesc = null;
  }

  private void AddRecord(AddonRecord rec)
  {
    if (m_aryRec == null) m_aryRec = new List<AddonRecord>();
    m_aryRec.Add(rec);
  }

  /// <summary>
  /// True while any record still has a live Unity particle system, a running sprite particle or a
  /// running beam.
  /// </summary>
  bool FAnyRecordsActive()
  {
    if (m_aryRec == null)
      return false;

    for (int i = 0; i < m_aryRec.Count; i++)
    {
      AddonRecord rec = m_aryRec[i];
      ParticleSystem psys = rec.psys;
      if (psys != null && psys.IsAlive())
      {
        return true;
      }

      SpriteParticle spart = rec.spart;
      if (spart != null && spart.isRunning)
      {
        return true;
      }

      BeamEmitter2 beam = rec.beam;
      if (beam != null && beam.isRunning)
      {
        return true;
      }
    }

    return false;
  }

  void StopRecords()
  {
    if (m_aryRec == null)
      return;

    for (int i = 0; i < m_aryRec.Count; i++)
    {
      AddonRecord rec = m_aryRec[i];
      ParticleSystem psys = rec.psys;
      if (psys != null)
        psys.Stop(true);

      SpriteParticle spart = rec.spart;
      if (spart != null)
        spart.Untrigger();

      // Plain objects have nothing to finish, so they are destroyed now; particle records are only
      // told to stop and are awaited in WaitForParticles.
      if (rec.gobj != null && rec.psys == null && rec.spart == null && rec.beam == null)
      {
        Destroy(rec.gobj);
      }
    }
  }

  void DestroyRecords()
  {
    if (m_aryRec == null)
      return;

    for (int i = 0; i < m_aryRec.Count; i++)
    {
      GameObject gobjRec = m_aryRec[i].gobj;
      if (gobjRec != null)
      {
        gobjRec.transform.SetParent(null);
        Destroy(gobjRec);
      }
    }

    m_aryRec = null;
  }

  private void SetState(State state)
  {
    m_state = state;
    m_tState = ClockState.T(ClockState.Clock.World);

    switch (m_state)
    {
      case State.Fired:
        // Entering Fired adds the inspector fly and hit prefabs as descriptors, after any that
        // Init added.
        if (flyPrefab != null)
        {
          AddAddon(Addon.Fly, null, flyPrefab, flyPrefabOffset.x, flyPrefabOffset.y, 0);
        }
        if (hitPrefab != null)
        {
          AddAddon(Addon.Hit, null, hitPrefab, 0, 0, hitPrefabOffset);
        }

        // Captured before any addon is spawned, so landing hides the projectile's own renderers
        // but none of the effects.
        m_aRendSelf = GetComponentsInChildren<Renderer>();

        if (m_xfmFrom != null)
          m_posFrom = m_xfmFrom.position;

        if (m_xfmTo != null)
          m_posTo = m_xfmTo.position;

        // Arc height grows with distance: arcHeight 1 over 512 units gives a peak of 2 units.
        m_dYArc = arcHeight * (m_posTo - m_posFrom).magnitude / 256;

        CreateAddons(Addon.Fly);
        // Puts the projectile at the start point; clearing the trail keeps it from streaking from
        // the previous position.
        UpdateFiredPosition(0);

        TrailRenderer trail = GetComponent<TrailRenderer>();
        if (trail != null)
        {
          trail.Clear();
        }

        break;
      // Landing runs the callback, stops fly effects, hides the sprite and spawns hit effects,
      // whose records join the ones WaitForParticles checks.
      case State.Landed:
        m_beamFirst = null;

        if (onLand != null)
          onLand();

        StopRecords();

        if (m_aRendSelf != null)
        {
          for (int i = 0; i < m_aRendSelf.Length; i++)
          {
            m_aRendSelf[i].enabled = false;
          }
        }

        CreateAddons(Addon.Hit);
        break;
      case State.Destroyed:
        m_beamFirst = null;
        DestroyRecords();
        Destroy(gameObject);
        break;
    }
  }

  void Update()
  {
    State statePrev;
    // Repeats while the state changes, so a projectile can land, wait and be destroyed in the same
    // frame.
    do
    {
      statePrev = m_state;
      switch (m_state)
      {
        case State.Fired:
          // Near-zero speed jumps straight to the target; landing still waits until the first
          // beam, if there is one, reports hitEnd.
          if (speed < 1e-6)
          {
            UpdateFiredPosition(1);
            if (m_beamFirst == null || m_beamFirst.hitEnd)
            {
              SetState(State.Landed);
            }
          }
          else
          {
            float age = (float)(ClockState.T(ClockState.Clock.World) - m_tState);
            Vector3 dPos = (m_posTo - m_posFrom);
            // Flight time is distance over speed: 100 units at 200 per second take 0.5 seconds.
            float ageMax = dPos.magnitude / speed;
            if (age >= ageMax)
            {
              UpdateFiredPosition(1);
              if (m_beamFirst == null || m_beamFirst.hitEnd)
              {
                SetState(State.Landed);
              }
            }
            else
            {
              UpdateFiredPosition(age / ageMax);
              UpdateTumbler();
            }
          }
          break;
        case State.Landed:
          // With stopAtTarget, the projectile waits at the target until the world clock moves past
          // the landing time.
          if (!stopAtTarget || ClockState.T(ClockState.Clock.World) > m_tState)
          {
            SetState(State.WaitForParticles);
          }
          break;
        case State.WaitForParticles:
          if (!FAnyRecordsActive())
          {
            SetState(State.Destroyed);
          }
          break;
      }
    } while (m_state != statePrev);
  }

  void UpdateFiredPosition(float uFly)
  {
    Vector3 pos = Vector3.Lerp(m_posFrom, m_posTo, uFly);
    // u is 1 at both ends and 0 at the middle, so the lift is zero at the end points and the full
    // m_dYArc halfway; at uFly 0.25 it is 0.75 of the arc.
    float u = Mathf.Abs(uFly * 2 - 1);
    u *= u;
    pos.y += (1 - u) * m_dYArc;
    transform.position = pos;
  }

  void UpdateTumbler()
  {
    if (tumbleTransform == null)
      return;

    Vector3 euler = tumbleTransform.localEulerAngles;
    // A tumbleRate of 1 spins 360 degrees per second.
    euler.z += tumbleRate * 360f * ClockState.Dt(ClockState.Clock.World);
    tumbleTransform.localEulerAngles = euler;

    if (m_aryRec != null)
    {
      for (int i = 0; i < m_aryRec.Count; i++)
      {
        AddonRecord rec = m_aryRec[i];
        if (rec.beam != null)
        {
          continue;
        }

        // Because tumbling rotates the children, non-local effects get their stored world rotation
        // and offset back; locally simulated ones only reset their local position.
        if (!rec.isLocal)
        {
          rec.gobj.transform.eulerAngles = rec.euler;
          rec.gobj.transform.position = transform.position + rec.dPosWorld;
        }
        else
        {
          rec.gobj.transform.localPosition = rec.dPosLocal;
        }
      }
    }
  }

  // -------------------------------------------- PRIVATE --------------------------------------------
  private enum State { ReadyToFire, Fired, Landed, Destroyed, WaitForParticles };
  private enum Addon { Fly = 0, Hit = 1 };
  private struct AddonDesc
  {
    public Addon addon;
    public string strEmitter;
    public GameObject gobj;
    public Vector3 offset;
  }
  /// <summary>
  /// One spawned effect, with the components checked for activity and the offsets that
  /// UpdateTumbler restores.
  /// </summary>
  private struct AddonRecord
  {
    public GameObject gobj;
    public Vector3 dPosWorld;
    public Vector3 dPosLocal;
    public Vector3 euler;

    public ParticleSystem psys;
    public SpriteParticle spart;
    public BeamEmitter2 beam;

    public bool isLocal;
  }

  /// <summary>
  /// Descriptors of the effects to spawn, by stage.
  /// </summary>
  private List<AddonDesc> m_aryDesc;

  // Children
  private List<AddonRecord> m_aryRec;

  private BeamEmitter2 m_beamFirst; // This will be the first beam fired, and used to decide when the projectile lands

  /// <summary>
  /// Starts as ReadyToFire, which Update ignores until a Fire call.
  /// </summary>
  State m_state;
  double m_tState;
  Vector3 m_posFrom;
  Vector3 m_posTo;

  float m_dYArc;

  Transform m_xfmFrom;
  Transform m_xfmTo;

  Renderer[] m_aRendSelf;
}
