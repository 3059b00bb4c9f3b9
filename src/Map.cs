/*
 * Builds the travel map for mapId, which must be set before Start runs. Start loads the map data,
 * fits the image to its background and places one MapIcon for each node the player has unlocked,
 * with the reticle just below the icon for the current location. Each Update moves the reticle by
 * keyboard, enlarges the nearest icon within reticleRadius, and on the select key or an icon click
 * travels there. Travel stores the origin and destination on the player, calls onClose and then
 * runs the randomencounter script.
 */
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;

public class Map : MonoBehaviour {
	public Image mapImage;
    public RectTransform iconParent;
    public MapIcon iconPrefab;
    public Rotator reticle;
    public float reticleRadius = 30f;

    public float focusedIconScale = 1.2f;
    public float keyboardMoveSpeed = 256f;


    public delegate void del_onClose();
    public del_onClose onClose;

    public string mapId { get; set; }

    List<MapIcon> m_aryMicon = new List<MapIcon>();

    MapIcon m_miconNearReticle;
    Vector3 m_vecIconNearReticleBaseScale;

    /// <summary>
    /// Control group that was active when the map opened; Update ignores input while any other
    /// group is active.
    /// </summary>
    int m_ctrlgrp;

    bool m_fUpdateIconPositions;

    void Start() {
        m_ctrlgrp = ControlLegend.activeGroup;

        var map = MMap.MapFind(this.mapId);
        if (map == null) {
            return;
        }

        var sizeMap = Vector2.zero;
        var strBackground = map.background;
        if (!String.IsNullOrEmpty(strBackground)) {
            var sprite = SpriteLoader.SpriteForName(strBackground);
            this.mapImage.sprite = sprite;
            sizeMap = sprite.rect.size;

            var arf = this.mapImage.GetComponent<AspectRatioFitter>();
            if (arf != null) {
                arf.aspectRatio = sizeMap.x / Mathf.Max(1f, sizeMap.y);
            }
        }

        // Forcing update because we want to place icons based on the mapImage's rect,
        // which can be the dimensions in which we are preseted to update the next frame.
        // Basically, our rect is still Inspector values (1080p, etc.).
        Canvas.ForceUpdateCanvases();

        // Icons are scaled by height only. With a 1000x500 background in an 800x400 rect, a map
        // pixel is 0.8 units and the border is zero; in a 1000x400 rect the border is 100 units on
        // each side horizontally. Mathf.Max guards the case of no background, where sizeMap stays
        // zero.
        var sizeImage = this.mapImage.transform.AsRectTransform().rect.size;

        // Display size of a pixel in the map in screen pixels
        var sizeScreenPerPixel = sizeImage.y / Mathf.Max(1f, sizeMap.y);

        // Amount of border padding around our map
        var ofsBorder = (sizeImage - sizeMap * sizeScreenPerPixel) * 0.5f;

        var aryStrNew = MPlayer.instance.GetArray("new_map_locations");
        var aryStrUnvis = MPlayer.instance.GetArray("unvisited_map_locations");

		// When the current waa names no map_waa, its root waa is used instead; the string stays
		// empty when there is no current waa.
		string strCurrentWaa = "";
        if (Waa.instance != null) {
            var waa = Waa.instance.waa;
            if (waa != null) {
                strCurrentWaa = waa.GetString("map_waa");
                if (string.IsNullOrEmpty(strCurrentWaa)) {
                    strCurrentWaa = MapScroll.StrRootWaa(waa.id);
                }
			}
		}

        var vecReticleStart = Vector2.zero;

        foreach(var node in map.nodes) {
            var flag = "map_" + node.id;
            // A node appears only when the player's flag "map_" plus the node id is set.
            if (!MPlayer.instance.GetBool(flag)) {
                continue;
            }

            var micon = Instantiate(this.iconPrefab);
            micon.transform.SetParent(this.iconParent, false);

            micon.sprite = SpriteLoader.SpriteForName(node.icon, 200f);

            float nX = node.x;
            float nY = node.y;
            if (micon.sprite != null) {
                // The half-width shift is in sprite pixels and is applied before scaling. Y is
                // measured from the top: a node at y 0 lands at the rect's height plus the border.
                nX += micon.sprite.rect.width * 0.5f;
            }

            nX = nX * sizeScreenPerPixel + ofsBorder.x;
            nY = sizeImage.y - nY * sizeScreenPerPixel + ofsBorder.y;

            micon.posWorld = new Vector2(nX, nY);
            micon.transform.localPosition = micon.posWorld;

            micon.waaid = node.waaid;
            micon.region = node.region;
            micon.text = node.text;
            micon.isUnvisited = aryStrUnvis.Contains(node.id);
			if (micon.isUnvisited) {
				// An icon counts as new only while it is also unvisited.
				micon.isNew = aryStrNew.Contains(node.id);
			} else {
				micon.isNew = false;
			}

            micon.onClick += OnClickIcon;

            m_aryMicon.Add(micon);

            var strWaaId = node.waaid;
			if (strWaaId == strCurrentWaa) {
				// Sitting on this icon if waas are equal
				vecReticleStart = micon.transform.localPosition + new Vector3(0f, -30f, 0f);
			}
        }

        // From here on, Update reapplies posWorld to every icon each frame.
        m_fUpdateIconPositions = true;

        if (this.reticle != null) {
            var posDest = this.iconParent.TransformPoint(vecReticleStart);
            posDest.z = this.reticle.transform.position.z;
            this.reticle.transform.position = posDest;
        }
    }

    void Update() {
        if (m_fUpdateIconPositions) {
            for (int i = 0; i < m_aryMicon.Count; ++i) {
                var micon = m_aryMicon[i];
                micon.transform.localPosition = micon.posWorld;


            }
        }
        
        // Icon positions are still reapplied while paused; only input and focus stop.
        if (ClockState.IsPaused(ClockState.Clock.Dialog)) {
            return;
        }

        if (m_ctrlgrp != ControlLegend.activeGroup) {
            return;
        }

        float dt = ClockState.Dt(ClockState.Clock.Dialog);

        // Handle keyboard input for the reticle
        if (this.reticle != null) {
            var ofsKeyboard = Vector2.zero;
            if (Controls.ui.GetKey(Key.Map_ScrollLeft)) {
                ofsKeyboard.x -= 1;
            }
            if (Controls.ui.GetKey(Key.Map_ScrollRight)) {
                ofsKeyboard.x += 1;
            }
            if (Controls.ui.GetKey(Key.Map_ScrollDown)) {
                ofsKeyboard.y -= 1;
            }
            if (Controls.ui.GetKey(Key.Map_ScrollUp)) {
                ofsKeyboard.y += 1;
            }

            // The input is normalized so diagonal movement is not faster. It is applied in the
            // image's local space and clamped to its rect; at keyboardMoveSpeed 256 and dt 0.5,
            // the reticle moves 128 units.
            if (ofsKeyboard.sqrMagnitude > 0f) {
			    var rtImage = this.mapImage.transform as RectTransform;
				var ofsReticle = rtImage.InverseTransformPoint(this.reticle.transform.position);
                var ofsDelta = dt * this.keyboardMoveSpeed * ofsKeyboard.normalized;
                ofsReticle = ofsReticle + (Vector3)ofsDelta;

                var rect = rtImage.rect;
                ofsReticle.x = Mathf.Clamp(ofsReticle.x, rect.min.x, rect.max.x);
                ofsReticle.y = Mathf.Clamp(ofsReticle.y, rect.min.y, rect.max.y);

				this.reticle.transform.position = rtImage.TransformPoint(ofsReticle);
            }
        }

        MapIcon miconFound = null;
        if (this.reticle != null) {
            var posReticle = (Vector2)this.reticle.transform.position;
            // Starting just above reticleRadius squared limits candidates to icons within about
            // reticleRadius world units of the reticle; the closest active one wins.
            var sqrDistFound = reticleRadius * reticleRadius + 1f;
            foreach (var micon in m_aryMicon) {
                if (!micon.gameObject.activeSelf) {
                    continue;
                }
                var rt = micon.transform.AsRectTransform();
                var posIcon = (Vector2)rt.TransformVector(rt.rect.center);
                // For the icon we're focused on, expand its bounds to make it easier to choose a different one
                if (micon == m_miconNearReticle) {
                    // TransformVector includes the icon's current scale, so dividing the focused
                    // icon's center offset by focusedIconScale removes its enlargement from the
                    // distance.
                    posIcon /= this.focusedIconScale;
                }
                posIcon += (Vector2)rt.position;

                // See if it's closer to the reticle than any other micons
                var sqrDist = (posIcon - posReticle).sqrMagnitude;
                if (sqrDist < sqrDistFound) {
                    sqrDistFound = sqrDist;
                    miconFound = micon;
                }
            }
        }

        SetIconNearReticle(miconFound);

        // Handle keyboard selection of an icon
        if (Controls.ui.GetKeyDown(Key.Map_Select) && m_miconNearReticle != null) {
            GoTo(m_miconNearReticle);
        }
    }

    /// <summary>
    /// Restores the previous icon's stored scale before enlarging the new one, so scaling never
    /// compounds. The reticle spins only while an icon is focused.
    /// </summary>
    void SetIconNearReticle(MapIcon micon) {
        if (micon == m_miconNearReticle) {
            return;
        }

        if (m_miconNearReticle != null) {
            m_miconNearReticle.transform.localScale = m_vecIconNearReticleBaseScale;
        }

        m_miconNearReticle = micon;

        if (m_miconNearReticle != null) {
            m_vecIconNearReticleBaseScale = m_miconNearReticle.transform.localScale;
            m_miconNearReticle.transform.localScale = m_vecIconNearReticleBaseScale * focusedIconScale;
        }

        this.reticle.rotating = (m_miconNearReticle != null);
    }

    void OnClickIcon(MapIcon micon) {
        GoTo(micon);
    }

    void GoTo(MapIcon micon) {
        // The travel strings are written before Run so the script can read them, and onClose fires
        // before the script starts.
        var ectx = new ScriptContext("randomencounter", MPlayer.instance, Waa.instance.waa);
        MPlayer.instance.SetString("travelfrom", MPlayer.instance.location);
        MPlayer.instance.SetString("travelto", micon.waaid);
        MPlayer.instance.SetString("regionto", micon.region);

        Close();
        ectx.Run();
    }

	public void Close() {
        if (onClose != null) {
			onClose();
		}
	}
}
