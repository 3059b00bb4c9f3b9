/*
 * Pauses dialog through its flags and pops itself once the social overlay is no longer active.
 */
using UnityEngine;

public class SocialOverlayState : GameState {
	public const string NAME = "steam_overlay";

	public SocialOverlayState () : base(NAME, GameStateFlags.PauseDialog)
		{
		}

	public override void OnUpdate ()
		{
		if (!SocialOverlay.isOverlayActive) {
			PopSelf();
			}
		}
	}
