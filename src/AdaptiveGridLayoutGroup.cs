using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Grid whose cell size on each axis is fitted to the rect, kept between minCellSize and
/// maxCellSize.
/// </summary>
public class AdaptiveGridLayoutGroup : GridLayoutGroup {

	// Set the minimum cell size
	public Vector2 minCellSize = new Vector2(10,10);

	// Set the maximum cell size
	public Vector2 maxCellSize = new Vector2(20,20);

	// A value to be used in place of calculating the y space SOLELY
	// for use when vertical space is constrained
	public float fixedAspectRatio = 1;

	public bool useFixedAspectRatio = false;

	public override void SetLayoutHorizontal() {
		UpdateLayoutPropertiesOnAxis( 0 );
		base.SetLayoutHorizontal();
	}

	public override void SetLayoutVertical() {
		//Use a fixed aspect ratio
		//when using scrollView and fixed vertical space
		if( useFixedAspectRatio ) {
			// Height follows width times fixedAspectRatio, so the vertical pass must run after the
			// horizontal pass has set cellSize.x.
			var min = Mathf.Max( 1f, minCellSize.y );
			var max = Mathf.Max( min, maxCellSize.y );

			var cellSize = this.cellSize;
			cellSize.y = Mathf.Clamp( cellSize.x * fixedAspectRatio, min, max );
			this.cellSize = cellSize;
		} else {
			UpdateLayoutPropertiesOnAxis( 1 );
		}

		base.SetLayoutVertical();
	}

	private void UpdateLayoutPropertiesOnAxis( int iAxis ) {
		var axisSize = ( transform as RectTransform ).rect.size[iAxis];
		var min = Mathf.Max( 1f, minCellSize[iAxis] );
		var max = Mathf.Max( min, maxCellSize[iAxis] );
		var o_axis = spacing[iAxis];

		// Most cells of at least min size that fit. Example: axis 100, min 10, spacing 5 gives 1 +
		// floor(90/15) = 7 cells.
		var count_ideal_min = Mathf.Max( 1, 1 + Mathf.FloorToInt( ( axisSize - min ) / ( min + o_axis ) ) );
		// Fewest cells that keep each cell near max. With max 20 that gives 1 + ceil(80/25) = 5 cells.
		var count_ideal_max = Mathf.Max( 1, 1 + Mathf.CeilToInt( ( axisSize - max ) / ( max + o_axis ) ) );

		// Sizes from those counts: floor((100-30)/7) = 10 and floor((100-20)/5) = 16.
		var size_ideal_min = Mathf.Floor( ( axisSize - ( count_ideal_min - 1 ) * o_axis ) / ( count_ideal_min ) );
		var size_ideal_max = Mathf.Floor( ( axisSize - ( count_ideal_max - 1 ) * o_axis ) / ( count_ideal_max ) );

		// Choose whichever candidate is closer to its own bound; here 10 (distance 0) beats 16
		// (distance 4).
		var size_ideal = Mathf.Abs( size_ideal_min - min ) < Mathf.Abs( size_ideal_max - max ) ? size_ideal_min : size_ideal_max;

		//If we jump the axisMax, clamp it to max
		size_ideal = Mathf.Clamp( size_ideal, min, max );

		var axisSizeV = cellSize;
		axisSizeV[iAxis] = size_ideal;
		cellSize = axisSizeV;
	}
}
