using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Renders a prefab instance far from the playable world into a RawImage through its own camera.
/// </summary>
public class PrefabView : MonoBehaviour
{
	public Camera cameraPrefab;
	public GameObject objectPrefab;
	public RawImage imageTarget;
	public Vector3 cameraOffset = new Vector3( 0, 0, -100 );

	const float BASE_X = 10000f;
	const float DX_PER_PVIEW = 1000f;
	const float BASE_Z = 1000f;
	const float DZ_PER_PVIEW = 1000f;
	const float CAMERA_Z = -100f;

	Camera m_cam;
	GameObject m_gobj;
	RenderTexture m_texrend;

	static List<PrefabView> s_aryPview = new List<PrefabView>();

	/// <summary> Get the associated prefab instance. </summary>
	public GameObject prefabInstance { get { return m_gobj; } }

	void Start()
	{
		s_aryPview.Add( this );
	}

	void OnDestroy()
	{
		s_aryPview.Remove( this );

		if( m_cam != null )
			Object.Destroy( m_cam.gameObject );
		if( m_gobj != null )
			Object.Destroy( m_gobj );
	}

	void OnDisable()
	{
		if( m_cam != null )
			m_cam.gameObject.SetActive( false );
	}

	void OnEnable()
	{
		if( m_cam != null )
			m_cam.gameObject.SetActive( true );
	}

	void Update()
	{
		// Create camera instance
		if( m_cam == null )
		{
			if( cameraPrefab != null )
				m_cam = Object.Instantiate<Camera>(cameraPrefab);
			else
				return;
		}

		// Create world instance
		if( m_gobj == null && objectPrefab != null )
		{
			m_gobj = Object.Instantiate<GameObject>( objectPrefab );
		}

		// Each view gets its own slot along x and z so views don't see each other's objects; e.g.
		// index 2 sits at x 12000, z 3000.
		int index = s_aryPview.IndexOf( this );
		Vector3 pos = new Vector3( BASE_X + index * DX_PER_PVIEW, 0, BASE_Z + index * DZ_PER_PVIEW );

		if( m_gobj != null )
			m_gobj.transform.position = pos;
		m_cam.transform.position = pos + cameraOffset;


		// Update render target texture
		RectTransform rt = transform as RectTransform;
		if( rt != null )
		{
			Rect rect = rt.rect;
			// Sizes are scaled against a 768-pixel-high reference; e.g. a 200-high rect at 1080
			// height becomes 281 pixels. At least 1 pixel avoids an invalid texture.
			float scale = Screen.height / 768f;
			int cx = Mathf.Max( 1, (int)(rect.width * scale) );
			int cy = Mathf.Max( 1, (int)(rect.height * scale) );

			// Screen window may be scaled down enough to require resizing
			// the render texture above the recommended intrinsic size of the UI.
			// Or the UI size may simply have changed for other reasons.
			if( m_texrend == null || m_texrend.width != cx || m_texrend.height != cy )
			{
				if( m_texrend != null )
					Object.Destroy( m_texrend );
				m_texrend = new RenderTexture( cx, cy, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear );
				m_texrend.name = string.Format( "{0} {1}x{2}", gameObject.name, cx, cy );
				m_texrend.Create();

                m_cam.targetTexture = m_texrend;
                imageTarget.texture = m_texrend;    // This also automatically enables the raw image.
			}
			else if (!m_texrend.IsCreated())
			{
                m_texrend.Create();
			}
		}
	}
}
