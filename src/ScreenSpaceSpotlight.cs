/*
 * Builds a mesh that covers the whole viewport except an elliptical hole. The four viewport
 * corners and the ellipse points are given in viewport units, pushed 10 units along camera rays
 * and then converted into this object's local space. The triangles join the corners to the
 * ellipse, and each ellipse segment fans to the corner nearest it.
 */
using UnityEngine;

[RequireComponent( typeof( MeshFilter))]
public class ScreenSpaceSpotlight : MonoBehaviour {
	public int tesselation = 1;
	public Vector2 center;
	public float radiusX;
	public float radiusY;

	Mesh m_mesh;
	Vector2 m_posCenter;
	float m_sRadiusX, m_sRadiusY;
	int m_tesselation;
	Vector3[] m_aPos;

	void Start() {
		m_mesh = new Mesh();
		GetComponent<MeshFilter>().mesh = m_mesh;
	}

	void LateUpdate() {
		// A negative value is clamped to 0, which is the smallest shape: one point per quarter, 8
		// vertices.
		if( tesselation < 0) {
			tesselation = 0;
		}
		// The mesh is rebuilt only when a shape input changes, and on every frame until the world
		// camera is there.
		if( tesselation == m_tesselation && radiusX == m_sRadiusX && radiusY == m_sRadiusY && center == m_posCenter) {
			return;
		}
		m_mesh.Clear();

		Camera cam = UpRender.worldCamera;
		if( cam == null) {
			return;
		}

		m_posCenter = center;
		m_sRadiusX = radiusX;
		m_sRadiusY = radiusY;
		m_tesselation = tesselation;

		// There are 4 corners plus 4 quarters of tesselation+1 points each; for example,
		// tesselation 1 gives 12 vertices, with ellipse points every 45 degrees.
		int nVert = (m_tesselation+1)*4 + 4;
		m_aPos = new Vector3[ nVert];
		m_aPos[0] = new Vector3( 0,0,0);
		m_aPos[1] = new Vector3( 1,0,0);
		m_aPos[2] = new Vector3( 1,1,0);
		m_aPos[3] = new Vector3( 0,1,0);
		for( int j = 0; j < 4; ++j) {
			for( int i = 0; i <= m_tesselation; ++i) {
				// The angle is quarter j plus the fraction i/(tesselation+1) of a quarter, so
				// quarter 0 runs from the rightmost point toward the top.
				float rad = (j + (float)i/(float)(m_tesselation+1))*(Mathf.PI*0.5f);
				Vector2 pos;
				pos.x = Mathf.Cos( rad) * m_sRadiusX;
				pos.y = Mathf.Sin( rad) * m_sRadiusY;
				m_aPos[4 + j*(tesselation+1) + i] = m_posCenter + pos;
			}
		}

		for( int i = 0; i < nVert; ++i) {
			m_aPos[i] = transform.InverseTransformPoint( cam.ViewportPointToRay( m_aPos[i]).GetPoint( 10f));
		}
		m_mesh.vertices = m_aPos;

		// Four triangles each link two adjacent corners to the ellipse point where a quarter
		// starts, and each ellipse segment adds one triangle.
		int[] aTris = new int[ 3*4 + 3*4*(m_tesselation+1)];
		int nTri = 0;
		aTris[nTri++] = 1;
		aTris[nTri++] = 4;
		aTris[nTri++] = 2;

		aTris[nTri++] = 2;
		aTris[nTri++] = 4+(m_tesselation+1);
		aTris[nTri++] = 3;

		aTris[nTri++] = 3;
		aTris[nTri++] = 4+2*(m_tesselation+1);
		aTris[nTri++] = 0;

		aTris[nTri++] = 0;
		aTris[nTri++] = 4+3*(m_tesselation+1);
		aTris[nTri++] = 1;

		for( int side = 0; side < 4; ++side) {
			for( int i = 0; i <= m_tesselation; ++i) {
				aTris[nTri++] = 4 + side*(m_tesselation+1) + i;
				int index1 = 4 + side*(m_tesselation+1) + i +1;
				// The last segment wraps back to vertex 4, which closes the ellipse.
				if( index1 >= nVert) {
					index1 = 4;
				}
				aTris[nTri++] = index1;
				// Quarter 0 (upper right) fans to corner 2 at (1,1), quarter 1 to (0,1), quarter 2
				// to (0,0) and quarter 3 to (1,0).
				aTris[nTri++] = (side+2)%4;
			}
		}

		m_mesh.triangles = aTris;
	}
}
