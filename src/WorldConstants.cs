/// <summary>
/// Layout of the world. The ground runs from z 0 to the back wall and horizon at z 384 (Element,
/// Waa); the two parallax planes stand behind it, plane 0 ("parallax1", draw order 400) in front of
/// plane 1 ("parallax2", draw order 200), so each plane lies deeper, higher and dimmer than the one
/// before, and its dropcloth grows with the distance.
/// </summary>
public static class WorldConstants {
	public const int COLLIDER_LAYER = 8;
	public const int COLLIDER_LAYER_MASK = 1 << COLLIDER_LAYER;

	/// <summary>
	/// Lifts sprites standing on the floor off it, so opaque floor pieces don't z-fight with them.
	/// </summary>
	public const float ELEMENT_SPRITE_Y_OFFSET = 0.5f;

	const float Z_HORIZON = 384f;

	public static float ParallaxZForPlane(int iPlane) {
		return Z_HORIZON * 2 * (iPlane + 1);
	}

	public static float ParallaxYForPlane(int iPlane) {
		return 32f * (iPlane + 1);
	}

	public static float ParallaxColorForPlane(int iPlane) {
		return 0.9f - 0.1f * iPlane;
	}

	public static float ParallaxDropclothHeightForPlane(int iPlane) {
		return 64f * (iPlane + 1);
	}
}
