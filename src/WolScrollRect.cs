/*
 * Scroll rect that sets a fixed wheel scroll sensitivity before the base class initializes.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("UI/WolScrollRect", 11)]
public class WolScrollRect : ScrollRect
{
	const float SCROLL_SENSITIVITY = 50.0f;

	protected override void Awake()
	{
		scrollSensitivity = SCROLL_SENSITIVITY;
		base.Awake();
	}
}
