using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Combat-side view of an MActor. It syncs position, facing and alpha from the actor's data each
/// tick, and forwards move, animate, prop and sprite requests to the BodyBuilder.
/// </summary>
public class Actor : MonoBehaviour, IBodyBuilderController
{
	public const string KEY_FACING_LEFT = "facingleft";
	public const string KEY_MOVE_SPEED = "movespeed";
	public const string KEY_X_OFFSET = "xoffset";
	public const string KEY_FRONT_EDGE_OFFSET = "frontoffset";
	public const float DEFAULT_FRONT_EDGE_OFFSET = 25f;

	// the amount to extend the melee attack point into the player (not used for missile weapons)
	public const string KEY_MELEE_ATTACK_OFFSET = "meleedistance";
	/// <summary>
	/// Stored under the key "meleedistance", even though the constant is named as an offset.
	/// </summary>
	public const float DEFAULT_MELEE_ATTACK_OFFSET = 35.0f;
	public const string DEFAULT_HEAD_TRANSFORM = "bone_head";

	private const float DEFAULT_MOVE_SPEED = 256.0f;

	public MActor actor;

	private bool m_fSetupDone;
	private float m_uAlpha = 1.0f;
	private Puppet2D_GlobalControl m_puppet;
	private BodyBuilder m_bodybuilder;
	private bool m_fFaceLeftByDefault;
	private bool m_fWantsToFaceLeft;
	private Vector3 m_posLocalPuppetOffset;
	private GridTile m_gridtile;
	
	public Transform headTransform;     // started out public by accident, so left public
	public Transform projectileSource;
	public Transform projectileTarget;

	public BodyBuilder bodybuilder { get { return m_bodybuilder; } }
	public GridTile gridtile {
		get { return m_gridtile; }
		set {
			m_gridtile = value;
			if( m_gridtile != null ) {
				posHome = m_gridtile.standPosition;
				posAttack = m_gridtile.attackPosition;
			}
		}
	}

	public float frontEdgeOffset {
		get { return actor.GetFloat( KEY_FRONT_EDGE_OFFSET, DEFAULT_FRONT_EDGE_OFFSET ); }
	}

	public float meleeDistance {
		get { return actor.GetFloat( KEY_MELEE_ATTACK_OFFSET, DEFAULT_MELEE_ATTACK_OFFSET ); }
	}

	public Vector3 posAttack { get; private set; }
	public Vector3 posHome { get; private set; }

	void Start()
	{
		Setup();
	}

	public void Setup()
	{
		// The position is pushed on every call, including repeat calls after setup is done.
		// Everything below runs only once.
		UpdateActorPosition();

		if( m_fSetupDone ) {
			return;
		}
		m_fSetupDone = true;

		Camera cameraWorld = UpRender.worldCamera;
		if( cameraWorld != null ) {
			// face the camera
			transform.eulerAngles = cameraWorld.transform.eulerAngles;
		}

		// to flip the actor, we just take the local scale and flip the x direction
		if( actor != null ) {
			m_fFaceLeftByDefault = actor.GetBool( KEY_FACING_LEFT, false );
		}

		// get the puppet and npc flipper
		m_puppet = GetComponentInChildren<Puppet2D_GlobalControl>();
		if( m_puppet != null ) {
			// figure out our puppet offsets
			m_posLocalPuppetOffset = m_puppet.transform.localPosition;
			// The puppet's local offset is stored together with the data x offset. UpdateFacing
			// negates only its x component when the actor is flipped.
			m_posLocalPuppetOffset.x += actor.GetFloat( KEY_X_OFFSET, 0 );
		}

		// get the body builder for this actor
		m_bodybuilder = GetComponentInChildren<BodyBuilder>();
		if( m_bodybuilder == null ) {
			// A BodyBuilder is always guaranteed to exist after Setup, because one is added when
			// none is found among the children.
			m_bodybuilder = gameObject.AddComponent<BodyBuilder>();
		}

		m_bodybuilder.rootTransform = transform;
		m_bodybuilder.bodyctrlScript = this;
		m_bodybuilder.SetAnimatorBool( "combat", true );
		m_bodybuilder.ConfigureFromData( actor );

		if( actor != null ) {
			string strShootTargetName = actor.GetString( "shoottarget" );
			if( strShootTargetName != null ) {
				projectileTarget = transform.FindDescendant( strShootTargetName );
			}
		}

		headTransform = m_bodybuilder.headTransform;
		// The head transform falls back to the bone named bone_head, and then to the actor's own
		// root, so headTransform is never null after Setup.
		if( headTransform == null ) {
			headTransform = transform.FindDescendant( DEFAULT_HEAD_TRANSFORM );
			if( headTransform == null ) {
				headTransform = transform;
			}
		}

		// transform used for spawning projectiles
		if( projectileSource == null ) {
			projectileSource = transform;
		}

		// prep us to have our alpha set
		UpdateAlpha();
		
		// update facing
		m_fWantsToFaceLeft = gridtile.rightSide;
	}

	public void MoveTo( Vector3 pos, float svMove, string strAnimMove, bool fIsQueued )
	{
		if( m_bodybuilder == null ) {
			MEvalContext.LogErrorStatic( "Actor [" + gameObject.name + "] was asked to move, but has no BodyBuilder to handle that request!" );
			return;
		}

		string strQueueName = null;
		if( fIsQueued ) {
			// The queue name includes the instance ID so that two actors sharing a GameObject name
			// get separate queues.
			strQueueName = "actor_move_ " + gameObject.name + "_" + gameObject.GetInstanceID();
		}

		m_bodybuilder.MoveTo( pos, svMove, strAnimMove, strQueueName );
	}

	public void TeleportTo( Vector3 pos, bool fIsQueued )
	{
		if( m_bodybuilder == null ) {
			MEvalContext.LogErrorStatic( "Actor [" + gameObject.name + "] was asked to teleport, but has no BodyBuilder to handle that request!" );
			return;
		}

		m_bodybuilder.TeleportTo( pos, fIsQueued );
	}

	public bool FTryAnimate( string strAnim, bool fIsQueued, bool fSnap )
	{
		if( m_bodybuilder == null ) {
			MEvalContext.LogErrorStatic( "Actor [" + gameObject.name + "] was asked to animate, but has no BodyBuilder to handle that request!" );
			return false;
		}

		string strQueueName = null;
		if( fIsQueued ) {
			strQueueName = "actor_animate_ " + gameObject.name + "_" + gameObject.GetInstanceID();
		}

		return m_bodybuilder.FTryTriggerAnimation( strAnim, strQueueName, fSnap );
	}

	// see BodyBuilder
	public bool FWantsActive( BodyBuilder bb )
	{
		return true;
	}
	
	// see BodyBuilder
	public void UpdateActive( BodyBuilder bb )
	{
		// don't tick if time doesn't tick
		if( ClockState.Dt( ClockState.Clock.World ) <= 0 ) {
			return;
		}

		// facing can change even when we aren't actively updating, so this is how we update it
		m_fWantsToFaceLeft = gridtile.rightSide;
		UpdateFacing();

		UpdateActorPosition();

		// the same loop applies to the alpha
		UpdateAlpha();
	}

	// see BodyBuilder
	public void UpdateInactive( BodyBuilder bb )
	{
		// don't tick if time doesn't tick
		if( ClockState.Dt( ClockState.Clock.World ) <= 0 ) {
			return;
		}

		// facing can change even when we aren't actively updating, so this isn't actually true
		UpdateFacing();

		UpdateActorPosition();

		// the same loop applies to the alpha
		UpdateAlpha();
	}

	private void UpdateActorPosition()
	{
		if( actor != null ) {
			Vector3 pos = transform.position;
			actor.SetInt( "x", (int)pos.x );
			// z is stored divided by 1.5 and truncated toward zero. For example, z = 300 is stored
			// as 200, and x = 12.9 is stored as 12.
			actor.SetInt( "z", (int)( pos.z / 1.5f ) );
		}
	}

	private void UpdateFacing()
	{
		// The flip is relative to the actor's default facing. For an actor that faces left by
		// default, wanting to face left means no flip.
		bool fFlip = m_fWantsToFaceLeft != m_fFaceLeftByDefault;

		// here we use puppet to flip
		if( m_puppet != null ) {
			m_puppet.flip = fFlip;
			m_puppet.transform.localPosition = new Vector3( ( fFlip ? -1 : 1 ) * m_posLocalPuppetOffset.x, m_posLocalPuppetOffset.y, m_posLocalPuppetOffset.z );
		}
		else {
			// non-puppet actors, like the PCItemPuppet and healthbars
			if( m_bodybuilder != null ) {
				Vector3 scale = m_bodybuilder.transform.localScale;
				// Abs keeps the existing magnitude, so repeated calls never compound the flip.
				scale.x = ( fFlip ? -1 : 1 ) * Mathf.Abs( scale.x );
				m_bodybuilder.transform.localScale = scale;
			}
			else {
				Vector3 scale = transform.localScale;
				scale.x = ( fFlip ? -1 : 1 ) * Mathf.Abs( scale.x );
				transform.localScale = scale;
			}
		}
	}

	public void SetFlipped( bool fFlipped ) {
		m_fWantsToFaceLeft = fFlipped;
	}

	public void AddProp( string strKey, string strProp )
	{
		if( m_bodybuilder == null ) {
			MEvalContext.LogErrorStatic( "Someone tried to give actor [" + actor.actorid + "] prop [" + strKey + "], but this actor doesn't have a BodyBuilder to add props to!" );
			return;
		}

		m_bodybuilder.AddProp( strKey, strProp );
	}

	public void RemoveProp( string strKey )
	{
		if( m_bodybuilder == null ) {
			// ignore this case; not tragic
			return;
		}

		m_bodybuilder.RemoveProp( strKey );
	}

	public void AddEmitter( string strKey, string strEmitter, bool fUnspawnOnUntrigger )
	{
		if( m_bodybuilder == null ) {
			MEvalContext.LogErrorStatic( "Someone tried to give actor [" + actor.actorid + "] prop [" + strKey + "], but this actor doesn't have a BodyBuilder to add emitters to!" );
			return;
		}

		m_bodybuilder.AddParticleEmitter( strKey, strEmitter, fUnspawnOnUntrigger );
	}

	public void SwapSprite( string strPart, string strSprite )
	{
		if( m_bodybuilder == null ) {
			MEvalContext.LogErrorStatic( "Someone tried to set actor [" + actor.actorid + "] part [" + strPart + "], but this actor doesn't have a BodyBuilder to set parts on!" );
			return;
		}

		m_bodybuilder.ReplaceBodyPartWithSprite( strPart, strSprite );
	}

	void UpdateAlpha()
	{
		if( m_bodybuilder == null ) return;

		float alphaNew = actor.GetFloat( "alpha", 1.0f );
		// The BodyBuilder is touched only when alpha changes by at least 0.0001, which avoids
		// setting it again on every tick.
		if( Mathf.Abs( m_uAlpha - alphaNew ) < 0.0001f ) return;

		m_uAlpha = alphaNew;
		m_bodybuilder.SetAlpha( m_uAlpha );
	}

	void OnDrawGizmos()
	{
		DrawGizmos( Color.grey );
	}

	void OnDrawGizmosSelected()
	{
		DrawGizmos( Color.yellow );
	}

	void DrawGizmos( Color color )
	{
		if( !Application.isPlaying ) return;
		Gizmos.color = color;

		// draw up
		Vector3 o = transform.position;
		Vector3 up = transform.up;
		Gizmos.DrawLine( o, o + up * 100 );
		Vector3 at = o + up * 10;

		// draw facing guide
		Vector3 pos = at + new Vector3( frontEdgeOffset, 0, 0 );
		Gizmos.DrawLine( at, pos );
		Gizmos.DrawLine( pos - up * 5, pos + up * 5 );

		// draw melee guide
		at = at + up * 50;
		pos = at + new Vector3( meleeDistance, 0, 0 );
		Gizmos.DrawLine( at, pos );
		Gizmos.DrawLine( pos - up * 5, pos + up * 5 );
	}
}
