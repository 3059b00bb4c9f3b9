/*
 * Describes one cookie light from a sprite, preferred, or a raw texture, and reports no lights
 * when both are null. Light converts the pixel pivot into a 0 to 1 fraction with y flipped, so
 * pivot (16,8) on a 64 by 32 rect gives (0.25, 0.75).
 */
using UnityEngine;

public class CookieLight : LightSource
{
	public Texture texture;
	public Vector2 scale = Vector2.one;
	public Sprite sprite;
	public Vector2 pivot;
	public float direction;

	public override int LightCount()
	{
		return texture == null && sprite == null ? 0 : 1;
	}

	/// <summary>
	/// iLight is ignored since there is at most one light.
	/// </summary>
	public override LightInfo Light(int iLight)
	{
		LightInfo li = default(LightInfo);

		li.kind = LightKind.Cookie;

		if(sprite != null)
		{
			li.texture = sprite.texture;
			li.textureRect = sprite.textureRect;
		}
		else
		{
			li.texture = texture;
			li.textureRect = new Rect(0, 0, texture.width, texture.height);
		}

		li.pivot.x = pivot.x / li.textureRect.width;
		li.pivot.y = (li.textureRect.height - pivot.y) / li.textureRect.height;
		li.alpha = 1;
		li.width = li.textureRect.width * scale.x;
		li.length = li.textureRect.height * scale.y;
		li.direction = direction;

		// Converted to texture UVs last, because width and length above need the pixel sizes.
		li.textureRect.x /= li.texture.width;
		li.textureRect.y /= li.texture.height;
		li.textureRect.width /= li.texture.width;
		li.textureRect.height /= li.texture.height;

		return li;
	}
}
