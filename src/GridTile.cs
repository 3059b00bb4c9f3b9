/*
 * Marks a combat grid cell with a stand point at its position and an attack point half a cell
 * toward the other side, both drawn as gizmos; its sprite follows the player's grid setting.
 */
using UnityEngine;

public class GridTile : MonoBehaviour
{
  public Vector2 size;
  public bool rightSide;

  public SpriteRenderer sprite;

  public Vector3 standPosition
  {
    get
    {
      return transform.position;
    }
  }

  public Vector3 attackPosition
  {
    get
    {
      Vector3 pos = standPosition;
      // With size.x 40, a right-side tile's attack point sits 20 units left of its stand point.
      pos.x += size.x * (rightSide ? -0.5f : 0.5f);
      return pos;
    }
  }

  void Awake()
  {
    RefreshGridVisibility();
  }

  public void RefreshGridVisibility()
  {
    if (sprite != null)
    {
      sprite.enabled = MPlayer.instance.showCombatGrid;
    }
  }

  void DrawGizmo(Color col)
  {
    Gizmos.color = col;
    Vector3 posStand = standPosition;
    Gizmos.DrawWireSphere(posStand, 5);

    Vector3 posAttack = attackPosition;
    Gizmos.DrawLine(posStand, posAttack);
    Gizmos.DrawWireSphere(posAttack, 2);
  }

  void OnDrawGizmos()
  {
    DrawGizmo(Color.grey);
  }

  void OnDrawGizmosSelected()
  {
    DrawGizmo(Color.green);
  }
}
