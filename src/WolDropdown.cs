/*
 * Dropdown whose click and submit both call its Show. After the base Show, that method copies the
 * root canvas's sorting layer onto the popup's nested canvas, and the click blocker's canvas gets
 * the same layer.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class WolDropdown : Dropdown
{
	public override void OnPointerClick(PointerEventData ped) { Show(); }
	public override void OnSubmit(BaseEventData bed) { Show(); }

	new public void Show()
	{
		base.Show();
		UpdatePopupCanvas();
	}

	void UpdatePopupCanvas()
	{
		var cDropdown = GetComponentInChildren<Canvas>();
		if (cDropdown != null && !cDropdown.isRootCanvas)
		{
			var cRoot = cDropdown.rootCanvas;
			cDropdown.sortingLayerID = cRoot.sortingLayerID;
		}
	}

	protected override GameObject CreateBlocker(Canvas canvasRoot)
	{
		var go = base.CreateBlocker(canvasRoot);
		go.GetComponent<Canvas>().sortingLayerID = canvasRoot.sortingLayerID;
		return go;
	}

	/// <summary>
	/// GameObject of the first Canvas found under this dropdown, which VideoOptions treats as the
	/// open list; null when none is found.
	/// </summary>
	public GameObject dropdown
	{
		get
		{
			var canvas = GetComponentInChildren<Canvas>();
			if (canvas == null)
				return null;
			return canvas.gameObject;
		}
	}
}
