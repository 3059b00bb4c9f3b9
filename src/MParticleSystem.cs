/*
 * Reads settings for a particle-system MData entry, parsing comma-separated numbers from its
 * string values and falling back to defaults the caller supplies. Burst settings are kept in
 * fields once a nonzero count has been read. Parse failures behave differently per accessor:
 * GetVector2 returns the whole default, while GetVector3 and Tint zero any component whose text
 * fails to parse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MParticleSystem : MData {
    public MParticleSystem(string id, Dictionary<string, string> dict) : base(Category.PARTICLE_SYSTEM, id, dict) {
    }

    public bool isBeam {
        get { return GetBool("beam", false); }
    }
    public Vector3 SpawnBoxMin(Vector3 def) {
        return GetVector3("spawnBoxMin", def);
    }
    public Vector3 SpawnBoxMax(Vector3 def) {
        return GetVector3("spawnBoxMax", def);
    }

    public Vector2 StartAngleRange(Vector2 def) {
        return GetVector2("startAngleRange", def);
    }

    public Vector2 StartSpeedRange(Vector2 def) {
        return GetVector2("startSpeedRange", def);
    }

    public Vector2 OrientationRange(Vector2 def) {
        return GetVector2("orientationRange", def);
    }

    public Vector2 StartSpinRange(Vector2 def) {
        return GetVector2("startSpinRange", def);
    }

    public Vector2 Acceleration(Vector2 def) {
        return GetVector2("acceleration", def);
    }

    /// <summary>
    /// Starts from the default color and overwrites each channel given, up to four; alpha then
    /// scales the result, so color 1,0.5,0,0.8 with alpha 0.5 gives a = 0.4.
    /// </summary>
    public Color Tint(Color def) {
        Color color = def;
        var strColor = GetString("color");
        if (!string.IsNullOrEmpty(strColor)) {
            string[] args = strColor.Split (',');
            int cArgs = args.Length;
            if (cArgs >= 1) {
                float.TryParse (args[0], out color.r);
            }
            if (cArgs >= 2) {
                float.TryParse(args[1], out color.g);
            }
            if (cArgs >= 3) {
                float.TryParse(args[2], out color.b);
            }
            if (cArgs >= 4) {
                float.TryParse(args[3], out color.a);
            }
        }
        color.a *= alpha;
        return color;
    }

    /// <summary>
    /// Missing or unparseable alpha counts as 1, leaving the color's alpha unchanged.
    /// </summary>
    public float alpha {
        get {
            var strAlpha = GetString("alpha");
            if (string.IsNullOrEmpty(strAlpha)) {
                return 1;
            }
            float alpha;
            if (float.TryParse(strAlpha, out alpha)) {
                return alpha;
            }
            else {
                return 1;
            }
        }
    }
    

    /// <summary>
    /// One number fills both components ("3" gives (3, 3)) and two fill x and y; any parse failure
    /// or any other count returns the default.
    /// </summary>
    public Vector2 GetVector2(string strName, Vector2 def) {
        string strValue = GetString(strName);
        if (strValue == null) {
            return def;
        }
        string[] args = strValue.Split(',');
        if (args.Length == 1) {
            float v;
            if (!float.TryParse(args[0], out v)) {
                return def;
            }
            return new Vector2(v, v);
        }
        else if (args.Length == 2) {
            Vector2 v2 = def;
            if (!float.TryParse(args[0], out v2.x)) {
                return def;
            }
            if (!float.TryParse(args[1], out v2.y)) {
                return def;
            }
            return v2;
        }

        return def;
    }

    public Vector3 GetVector3(string strName, Vector3 def) {
        string strValue = GetString(strName);
        if (strValue == null) {
            return def;
        }
        string[] args = strValue.Split(',');
        // Missing components keep the default, while a component whose text fails to parse becomes
        // 0, since float.TryParse writes 0 on failure.
        Vector3 v = def;
        if (args.Length >= 1) {
            float.TryParse(args[0], out v.x);
        }
        if (args.Length >= 2) {
            float.TryParse(args[1], out v.y);
        }
        if (args.Length >= 3) {
            float.TryParse(args[2], out v.z);
        }
        return v;
    }

    int m_cPartBurst = 0;
    float m_dTBurst = 0;
    public bool isBurst {
        get { return FEnsureBurst(); }
    }
    bool FEnsureBurst() {
        // A zero count means not yet read, so the value is parsed again on every access while the
        // stored count stays 0. "5,0.2" gives 5 particles and time 0.2, "5" alone gives time 0,
        // and a non-numeric count gives 0.
        if (m_cPartBurst == 0) {
            // ensure the cached burst values are initialized
            var strBurst = GetString("burst");
            if (strBurst != null) {
                string[] args = strBurst.Split (',');
                if (int.TryParse (args [0], out m_cPartBurst)) {
                    if (args.Length < 2 || !float.TryParse (args [1], out m_dTBurst)) {
                        m_dTBurst = 0;
                    }
                } else {
                    m_cPartBurst = 0;
                }
            }
        }
        return m_cPartBurst > 0;
    }

    public int burstCount {
        get {
            FEnsureBurst();
            return m_cPartBurst;
        }
    }
    public float burstTime {
        get {
            FEnsureBurst();
            return m_dTBurst;
        }
    }

    public bool orientationFromVelocity {
        get { return GetBool("orientationFromVelocity", false); }
    }

    /// <summary>
    /// Returns (-1, -1) when the value is absent or its first number fails. One number fills both
    /// ("2" gives (2, 2)), "2,4" gives (2, 4), and "2,x" stops with (2, -1).
    /// </summary>
    public Vector2 spawnRadius {
        get {
            var radiusOut = new Vector2(-1, -1);
            var strRadius = GetString ("spawnRadius");
            if (string.IsNullOrEmpty (strRadius)) {
                return radiusOut;
            }
            var args = strRadius.Split(',');
            float radius;
            if (!float.TryParse(args[0], out radius)) {
                return radiusOut;
            }
            radiusOut.x = radius;
            if (args.Length > 1 && !float.TryParse(args[1], out radius)) {
                return radiusOut;
            }
            radiusOut.y = radius;
            return radiusOut;
        }
    }
}
