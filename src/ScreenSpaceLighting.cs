/*
 * Darkens the view of the parent camera with a grid of screen-filling quads whose vertex colours
 * come from color, and cuts holes in their alpha around each LightSource. The mesh is cleared
 * whenever the parent has no camera or Waa.instance does not report darkness. Otherwise the
 * geometry is rebuilt when it is missing or the tile counts change, and reused as it is when they
 * do not. Each frame the colours are reset, every light scales down the alpha of the nearby
 * vertices, and the result is uploaded.
 */
using UnityEngine;

[RequireComponent( typeof( MeshFilter))]
[RequireComponent( typeof( MeshRenderer))]
public class ScreenSpaceLighting : MonoBehaviour {
	public int tilesY = 10;

	public Color color = Color.black;

	[Range(0.0F, 0.99f)]
	public float globalHotspot = 0.25f;

	Mesh m_mesh;
	int m_tilesYPrev;
	Vector3[] m_aPos;
	Color[] m_aCol;

	void Start() {
		m_mesh = new Mesh();
		GetComponent<MeshFilter>().mesh = m_mesh;

		GetComponent<Renderer>().sortingOrder = 20500;
	}

	void Clear() {
		m_mesh.Clear();
		m_aPos = null;
		m_aCol = null;
	}

	void LateUpdate() {
		Transform transform = base.transform.parent;
		if( transform == null) {
			Clear();
			return;
		}
		Camera cam = transform.GetComponent<Camera>();
		if( cam == null) {
			Clear();
			return;
		}

		if( Waa.instance == null || !Waa.instance.isDark) {
			Clear();
			return;
		}

		if( m_aPos == null) {
			Clear();
		} else {
			if( tilesY != m_tilesYPrev) {
				m_tilesYPrev = tilesY;
				Clear();
			}
		}

		// Square tiles fill the width; for example, tilesY 10 at 1920x1080 gives ceil(17.78) = 18
		// columns.
		int tilesX = Mathf.CeilToInt( (float)(tilesY * cam.pixelWidth) / (float)cam.pixelHeight);
		// A change of resolution alters tilesX, and the array length then no longer matches, which
		// forces a rebuild.
		if( m_aPos != null && m_aPos.Length != tilesX * tilesY * 4) {
			Clear();
		}

		// Holds the full vertical field of view in radians, which is halved inside Tan; sizTile is
		// the frustum height at depth zLocal split into tilesY rows (a 60 degree view at z 1 gives
		// 1.155/10 = 0.115).
		float radHalfVert = cam.fieldOfView * Mathf.Deg2Rad;
		float zLocal = base.transform.localPosition.z;
		float sizTile = 2f * zLocal * Mathf.Tan( radHalfVert*0.5f) / tilesY;

		int nTile = 0;
		// Starting at minus half the tile count centres the grid on the camera axis.
		float xStart = -tilesX * 0.5f;
		float yStart = -tilesY * 0.5f;
		if( m_aPos == null ) {
			// Each tile has four vertices of its own, filled row by row, so corner j of tile (x,
			// y) is vertex (x + y*tilesX)*4 + j, which the light pass relies on.
			int nVert = tilesX * tilesY * 4;
			m_aPos = new Vector3[ nVert];
			Vector2[] aUV = new Vector2[ nVert];
			m_aCol = new Color[ nVert];
			for( int y = 0; y < tilesY; y++ ) {
				for( int x = 0; x < tilesX; x++ ) {
					aUV[ nTile] = new Vector2( 0, 0);
					m_aCol[ nTile] = color;
					m_aPos[ nTile++] = new Vector3( (xStart+x)*sizTile, (yStart+y)*sizTile);

					aUV[ nTile] = new Vector2( 1, 0);
					m_aCol[ nTile] = color;
					m_aPos[ nTile++] = new Vector3( (xStart+x+1)*sizTile, (yStart+y)*sizTile);

					aUV[ nTile] = new Vector2( 1, 1);
					m_aCol[ nTile] = color;
					m_aPos[ nTile++] = new Vector3( (xStart+x+1)*sizTile, (yStart+y+1)*sizTile);

					aUV[ nTile] = new Vector2( 0, 1);
					m_aCol[ nTile] = color;
					m_aPos[ nTile++] = new Vector3( (xStart+x)*sizTile, (yStart+y+1)*sizTile);
				}
			}
			m_mesh.vertices = m_aPos;
			m_mesh.uv = aUV;

			// With the Quads topology, each run of four consecutive indices forms one tile, so
			// identity indices are enough.
			int[] aTris = new int[nVert];
			for( int i = aTris.Length-1; i >= 0; --i) {
				aTris[i] = i;
			}
			m_mesh.SetIndices( aTris, MeshTopology.Quads, /* submesh: */ 0);
		} else {
			// The alpha must be reset every frame, because lights multiply it.
			for( int i = 0; i < m_aCol.Length; ++i) {
				m_aCol[i] = color;
			}
		}

		foreach( LightSource light in LightSource.lights ) {
			// This is the light's radius in tiles; for example, a radius of 384 with tilesY 10
			// gives 5, so the pass visits tiles up to 5 away.
			float radLight = light.radius * tilesY / 768f;
			int quadLight = Mathf.CeilToInt( radLight);
			float sizLight = radLight * sizTile;
			float sizLightSq = sizLight * sizLight;
			Vector3 posLightLocal = cam.transform.InverseTransformPoint( light.transform.position);
			// Scaling the light's position until its z equals zLocal projects the light onto the
			// grid plane.
			posLightLocal *= zLocal/posLightLocal.z;
			// Subtracting xStart turns the grid coordinate into a column index counted from the
			// left edge.
			int xLight = Mathf.FloorToInt( posLightLocal.x/sizTile - xStart);
			int yLight = Mathf.FloorToInt( posLightLocal.y/sizTile - yStart);

			// spread outward radially, one tile at a time.
			for( int rStep = 0; rStep <= quadLight; rStep++) {
				for( int side = 0; side < 2; side++) {
					int til = xLight + (side==0 ? -rStep : rStep);
					if( til < 0 || til >= tilesX) {
						continue;
					}
					for( int ringStep = 0; ringStep <= quadLight; ringStep++) {
						for( int ringSide = 0; ringSide < 2; ringSide++) {
							int til2 = yLight + (ringSide == 0 ? -ringStep : ringStep);
							if( til2 < 0 || til2 >= tilesY) {
								continue;
							}
							for( int j = 0; j < 4; j++) {
								int ver = (til + til2*tilesX)*4 + j;
								// Converting to Vector2 drops z, so the distance is measured in
								// the grid plane.
								Vector2 posTileToLight = m_aPos[ ver] - posLightLocal;
								float distSq = posTileToLight.sqrMagnitude;
								if( distSq > sizLightSq) {
									continue;
								}

								// The alpha factor is 0 inside the hotspot fraction of the radius
								// and rises linearly to 1 at the edge; for example, hotspot 0.25
								// at half the radius gives 0.25/0.75 = 0.33. The Range cap of 0.99
								// keeps the divisor above zero, and overlapping lights multiply
								// together.
								float rad = Mathf.Clamp01( (Mathf.Sqrt( distSq / sizLightSq) - globalHotspot)/(1f-globalHotspot));
								Color col = m_aCol[ ver];
								col.a *= rad;
								m_aCol[ ver] = col;
							}
							if( ringStep == 0) {
								// (avoid double-dipping where we iterate down a column of 0.)
								break;
							}
						}
					}
					if( rStep==0) {
						break;
					}
				}
			}
		}

		m_mesh.colors = m_aCol;
	}
}
