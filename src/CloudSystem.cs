/*
 * Scrolls a row of sprite clouds rightward across an x range. Each cloud that passes the right
 * edge wraps back to the left edge with a new random sprite. Init builds the clouds as evenly
 * spaced child objects, about cloudCountPer1024 for every 1024 units, and Update moves them on the
 * world clock. When shootableClouds is set, a hit schedules the cloud to burst after shotDelay.
 * The burst spawns particles for large sprites, plays a size-specific sound and wraps the cloud
 * early.
 */
using System.Collections.Generic;
using UnityEngine;

public class CloudSystem : MonoBehaviour
{
    public int cloudCountPer1024 = 5;
    public Vector2 speedRange;
    public Vector2 xRange;
    public Vector2 yRange;
    public Vector2 zRange;
    public float shotDelay = 2.0f;
    public bool initSelf;
    public bool shootableClouds;
    public SpriteParticle bigCloudParticles;
    public string bigCloudHitSound;
    public string smallCloudHitSound;

    public Sprite[] spritesSmall;
    public Sprite[] spritesLarge;
    /// <summary>
    /// Small and large sprites share one index space. Indices below spritesSmall.Length are small
    /// and the rest are large, e.g. 3 small and 2 large make index 4 the second large sprite.
    /// </summary>
    int cSprite { get { return spritesSmall.Length + spritesLarge.Length; } }
    int iSpriteRandom { get { return Random.Range(0, cSprite); } }
    Sprite Spr(int iSprite)
    {
        if (iSprite < 0)
            return null;
        if (iSprite < spritesSmall.Length)
            return spritesSmall[iSprite];
        if (iSprite < cSprite)
            return spritesLarge[iSprite - spritesSmall.Length];
        return null;
    }

    struct Cloud
    {
        public Transform xfm;
        public SpriteRenderer sprend;
        public Shootable shtable;
        public float speed;
        public bool isSmall;
        /// <summary>
        /// World time at which a pending shot is processed; float.MaxValue means no shot is
        /// pending.
        /// </summary>
        public double tProcessShot;
    }
    /// <summary>
    /// Cloud is a struct, so entries are copied out, changed and written back by index.
    /// </summary>
    List<Cloud> aryCloud = new List<Cloud>();

    public void Clear()
    {
        foreach (Cloud cloud in aryCloud)
        {
            Destroy(cloud.xfm.gameObject);
        }
        aryCloud.Clear();
    }

    public void Init(float xMin, float xMax)
    {
        Clear();
        xRange = new Vector2(xMin, xMax);
        // At least one cloud is made. For example, 5 per 1024 over a 2048-wide range gives 10
        // clouds spaced 204.8 units apart.
        int cCloud = Mathf.Max(1, (int)(cloudCountPer1024 * (xMax - xMin) / 1024.0f));
        float dXCloud = (xRange.y - xRange.x) / cCloud;
        for (int iCloud = 0; iCloud < cCloud; iCloud++)
        {
            GameObject objClud = new GameObject("cloud", typeof(SpriteRenderer));
            Transform xfrmCloud = objClud.transform;
            // Spaced evenly from xMin, centred in each slot.
            xfrmCloud.position = new Vector3(xRange.x + (0.5f + iCloud) * dXCloud, Random.Range(yRange.x, yRange.y), Random.Range(zRange.x, zRange.y));
            xfrmCloud.SetParent(transform, true);

            Cloud cloud;
            cloud.xfm = xfrmCloud;
            cloud.sprend = objClud.GetComponent<SpriteRenderer>();
            if (shootableClouds)
            {
                cloud.shtable = objClud.AddComponent<Shootable>();
                // Copies the index so each delegate refers to its own cloud, not the loop
                // variable's final value.
                int iC = iCloud;
                cloud.shtable.onShoot += delegate(Vector3 Vector3) { OnShootCloud(iC); };
            }
            else
                cloud.shtable = null;
            cloud.speed = Random.Range(speedRange.x, speedRange.y);
            cloud.isSmall = false;
            cloud.tProcessShot = float.MaxValue;
            aryCloud.Add(cloud);

            // Must follow the Add, because ChooseSprite reads and writes the list entry by index.
            ChooseSprite(iCloud);
        }
    }

    /// <summary>
    /// With initSelf, the serialized xRange is used as the span.
    /// </summary>
    void Awake()
    {
        if (initSelf)
            Init(xRange.x, xRange.y);
    }

    void Update()
    {
        float dT = ClockState.Dt(ClockState.Clock.World);
        if (dT <= 0.0f)
            return;

        double tNow = ClockState.T(ClockState.Clock.World);
        for (int iCloud = 0; iCloud < aryCloud.Count; iCloud++)
        {
            Cloud cloud = aryCloud[iCloud];
            // Computed from a local copy; only the transform is written, so the copy does not need
            // storing back.
            Vector3 posCloud = cloud.xfm.position + cloud.speed * Vector3.right * dT;

            // A due shot pushes the cloud past the right edge so the wrap below resets it, which
            // also clears the pending time.
            if (cloud.tProcessShot <= tNow)
            {
                if (!cloud.isSmall && bigCloudParticles != null)
                {
                    SpriteParticle spart = GameObject.Instantiate(bigCloudParticles);
                    Vector3 posSpawn = posCloud;
                    var bounds = cloud.sprend.sprite.bounds;
                    spart.spawnBoxMin = Vector3.zero;
                    // The particle spawn box spans the cloud sprite's size, starting at the
                    // cloud's position.
                    spart.spawnBoxMax = bounds.size;
                    spart.transform.position = posSpawn;
                }
                posCloud.x = xRange.y + 1.0f;                    
                SoundPlayer.instance.PlaySound(cloud.isSmall ? smallCloudHitSound : bigCloudHitSound);
            }
            if (posCloud.x > xRange.y)
            {
                ResetCloud(iCloud);
            }
            else
                cloud.xfm.position = posCloud;
        }
    }

    void ResetCloud(int iCloud)
    {
        Cloud cloud = aryCloud[iCloud];
        Vector3 pos = cloud.xfm.position;
        pos.x = xRange.x;
        cloud.xfm.position = pos;
        cloud.tProcessShot = float.MaxValue;
        aryCloud[iCloud] = cloud;

        ChooseSprite(iCloud);
    }

    void ChooseSprite(int iCloud)
    {
        Cloud cloud = aryCloud[iCloud];
        int iSprite = iSpriteRandom;
        cloud.sprend.sprite = Spr(iSprite);
        // Size is decided by the index, matching the split in Spr.
        cloud.isSmall = iSprite < spritesSmall.Length;
        aryCloud[iCloud] = cloud;

        if (cloud.shtable != null)
        {
            // A cloud with no sprite cannot be hit; its Shootable stays disabled until a later
            // reroll picks a sprite.
            if(cloud.sprend.sprite == null)
            {
                cloud.shtable.enabled = false;
                return;
            }
            cloud.shtable.enabled = true;
            // The hit area follows the sprite's mesh triangles and is refreshed on every sprite
            // change.
            cloud.shtable.SetTriangles(cloud.sprend.sprite.vertices, cloud.sprend.sprite.triangles, Vector3.one);
        }

    }

    void OnShootCloud(int iCloud)
    {
        if (aryCloud == null || iCloud < 0 || iCloud >= aryCloud.Count)
            return;
        Cloud cloud = aryCloud[iCloud];
        double tShot = ClockState.T(ClockState.Clock.World) + shotDelay;
        // Keeps the earliest due time, so repeated hits during the delay do not postpone the
        // burst.
        if (tShot < cloud.tProcessShot)
            cloud.tProcessShot = tShot;
        aryCloud[iCloud] = cloud;
    }
}
