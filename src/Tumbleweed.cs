/*
 * Sends an object from xRange.x toward xRange.y in bouncing arcs, rolling in step with its speed.
 * Update applies gravity and splits a frame at each ground contact. A new vertical speed is chosen
 * there from bounceHeight. Shooting halts it, hides removeOnShoot and fires the SpriteParticle
 * with the weed's velocity. isDone turns true once it is stopped and those particles finish.
 */
using UnityEngine;

public class Tumbleweed : MonoBehaviour
{
    public float radius = 10.0f;
	public Vector2 xSpeedRange = Vector2.one;
	public Vector2 bounceHeight = Vector2.one;
	public Vector2 xRange = new Vector2(0.0f, 1024.0f);
	public float gravity = 9.8f * 10.0f;
	public float angularDrag = 0.001f;
	public GameObject removeOnShoot = null;
	public float particleDuration = 0.2f;
	public string hitSound;

	private Vector3 m_pos0;
    private Vector2 m_v;
    private float m_av;
    private float m_uSpeed;
    private bool m_fStop;
    private SpriteParticle m_psys;

	public bool isDone	{ get { return m_fStop && (m_psys == null || !m_psys.isRunning); } }

	private void Start()
	{
		Shootable shootable = GetComponentInChildren<Shootable>();
		if (shootable != null)
		{
			shootable.onShoot += OnShoot;
		}
	    m_psys = GetComponent<SpriteParticle>();
        m_pos0 = transform.position;
	    // The bounce line is the centre height, one radius above the start.
	    m_pos0.y += radius;
		Wrap();
	}

	private void OnShoot(Vector3 pos)
	{
		m_fStop = true;
		if (removeOnShoot != null)
			removeOnShoot.SetActive(false);
		if (m_psys != null)
			m_psys.TriggerTimed(particleDuration, m_v);
		SoundPlayer.instance.PlaySound(hitSound);
	}

	private void Wrap()
    {
        // One random factor sets both speed and bounce height, so faster weeds bounce higher.
        m_uSpeed = UnityEngine.Random.Range(0.0f, 1.0f);
        m_v.x = xSpeedRange.x + (xSpeedRange.y - xSpeedRange.x) * m_uSpeed;
        m_v.y = 0.0f;
        Vector3 v = m_pos0;
        v.x = xRange.x;
        v.y += bounceHeight.x + UnityEngine.Random.Range(0.0f, bounceHeight.y-bounceHeight.x)*m_uSpeed;
        transform.position = v;
        // Degrees per second for rolling without slipping; moving +x gives negative, clockwise
        // spin.
        m_av = -Mathf.Rad2Deg*m_v.x/radius;
    }

    private void Update()
    {
        if (m_fStop)
            return;

		float dt = ClockState.Dt(ClockState.Clock.World);
		if (dt <= 0.0f)
			return;

		Vector3 p = transform.position;
		if (p.x > xRange.y)
		{
			// The current frame still moves; later frames return early.
			m_fStop = true;
		}

		m_v.y -= gravity*dt;
        Vector2 d = m_v*dt;
        if (p.y+d.y <= m_pos0.y)
        {
            // it's a bounce
			float d0 = (m_pos0.y - p.y)/d.y;
			p.x += d.x*d0;
			p.y = m_pos0.y;
            float prem = dt*(1.0f-d0);
            
            // Get new y velocity
            float dY = bounceHeight.x + UnityEngine.Random.Range(0.0f, bounceHeight.y-bounceHeight.x)*m_uSpeed;
            // Launch speed for height dY is sqrt(2*g*dY): gravity 98 and dY 20 give about 62.6.
            m_v.y = Mathf.Sqrt(gravity*dY*2.0f);

            // recompute parameters for remainder of y
            d = m_v*prem;
            m_av = -Mathf.Rad2Deg*m_v.x/radius;
		}
		p.x += d.x;
		p.y += d.y;
        transform.position = p;

		#region Update rotation

		Vector3 vRot = transform.eulerAngles;
		// Spin decays by angularDrag per second of world time.
		m_av *= (1.0f - angularDrag*dt);
        vRot.z += m_av*dt;
        transform.eulerAngles = vRot;

		#endregion // Update rotation
    }
}
