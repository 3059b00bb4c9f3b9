/*
 * Base for light emitters: enabled instances register in the static lights list, subclasses
 * describe their lights through LightCount and Light, and LateUpdate drives frame-based flicker of
 * active and shimmer between two values.
 */
using System.Collections.Generic;
using UnityEngine;

public class LightSource : MonoBehaviour {
	public struct LightInfo {
		public Texture texture;
		public Rect textureRect;
		public LightKind kind;
		public Vector2 pivot;
		public float alpha;
		public float width;
		public float length;
		public float direction;
		public static LightInfo None;
		static LightInfo() {
			None.texture = null;
			None.kind = LightKind.None;
			None.pivot = Vector2.zero;
			None.alpha = 0f;
			None.width = 0f;
			None.length = 0f;
			None.direction = 0f;
		}
	}

	static public List<LightSource> lights = new List<LightSource>();

	public bool castShadows;
	public float overlay;
	public float shimmer;
	public float radius = 150f;
	public float dither = 1f;
	public bool active = true;
	public float shimmerValue0 = 0.25f;
	public float shimmerValue1 = 1f;
	public int flickerFrequency; // in frames
	public string flickerSequence;
	public int shimmerFrequency; // in frames

	Mesh m_mesh;
	int m_nFrameFlicker;
	int m_nFrameShimmer;

	public enum LightKind {
		None,
		Point,
		Disco,
		Cookie
	}

	public virtual int LightCount() {
		return 0;
	}
	public virtual LightInfo Light(int iLight) {
		return LightInfo.None;
	}

	public void SetFlicker(int nFreq, string strSeq) {
		flickerFrequency = nFreq;
		flickerSequence = strSeq;
		m_nFrameFlicker = 0;
	}

	public void SetShimmer(int nFreq, float gValue0, float gValue1) {
		shimmerFrequency = nFreq;
		shimmerValue0 = gValue0;
		shimmerValue1 = gValue1;
		// Random phase within the first half of the cycle, so lights set up together do not
		// shimmer in step.
		m_nFrameShimmer = Random.Range(0, shimmerFrequency);
	}

	// components
	void OnEnable() {
		lights.Add(this);
	}

	void OnDisable() {
		lights.Remove(this);
	}

	void OnDestroy() {
		lights.Remove(this);
	}

	void LateUpdate() {
		if (!string.IsNullOrEmpty(flickerSequence) && flickerFrequency > 0) {
			if (UILighting.allowFlashing) {
				// The counter advances before use; each character holds for flickerFrequency
				// frames and '0' means off, so "10" at frequency 3 gives three frames on, three
				// off.
				m_nFrameFlicker = (m_nFrameFlicker + 1) % (flickerSequence.Length * flickerFrequency);
				var iSeq = m_nFrameFlicker / flickerFrequency;
				active = flickerSequence[iSeq] != '0';
			} else {
				active = true;
			}
		}
		if (!active) {
			return;
		}

		if (shimmerFrequency > 0) {
			if (UILighting.allowFlashing) {
				var iFrame = (m_nFrameShimmer + 1) % (2 * shimmerFrequency);
				m_nFrameShimmer = iFrame;
				// The first shimmerFrequency frames of each cycle use shimmerValue0, the next ones
				// shimmerValue1; with flashing disallowed it stays at shimmerValue0.
				shimmer = iFrame < shimmerFrequency ? shimmerValue0 : shimmerValue1;
			} else {
				shimmer = shimmerValue0;
			}
		}
	}
}
