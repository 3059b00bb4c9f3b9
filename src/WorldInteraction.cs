/*
 * Invisible UI graphic that records pointer presses and drags into static state. Other code can
 * then read whether, and where, the world is being pressed or dragged. The pressed state is
 * reported only while player keys are allowed.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class WorldInteraction : Graphic, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IInitializePotentialDragHandler, IDragHandler
{
	static bool		s_fPointerDown	= false;
	static Vector2	s_posPointer;

	public static bool		isDragging		{ get => (Controls.allowPlayerKeys && s_fPointerDown); }
	public static Vector2	dragPosition	{ get => s_posPointer; }

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		// Emits no geometry, so the graphic draws nothing while still taking pointer events.
		vh.Clear();
	}

	void UpdatePointer(PointerEventData ptr)
	{
		s_fPointerDown	= true;
		s_posPointer	= ptr.position;
	}

	public void OnPointerDown(PointerEventData ptr)
	{
		UpdatePointer(ptr);
	}

	public void OnPointerUp(PointerEventData ptr)
	{
		// Only a pointer-up clears the pressed flag; the drag callbacks all set it.
		s_fPointerDown = false;
	}

	public void OnBeginDrag(PointerEventData ptr)
	{
		UpdatePointer(ptr);
	}

	public void OnInitializePotentialDrag(PointerEventData ptr)
	{
		UpdatePointer(ptr);
	}

	public void OnDrag(PointerEventData ptr)
	{
		UpdatePointer(ptr);
	}
}
