/*
 * Checks boolean operations on boxes, first through PEBooleanOperator on boxes made by
 * DrawBrickManager, then through the CSG button with undo. Run collects the result from the
 * operation's callback, and Solid compares a result's bounds and volume with expected values.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class CsgTests
{
	// A 20 x 24 x 20 box as the brick tool makes it from its template, with its least corner at min.
	static PEPart Box(Vector3 min)
	{
		PEPart part = DrawBrickManager.Instance.CreatePart(0, new Vector3(20f, 24f, 20f));
		// Shifting by min - MinPoint lands the bounds' least corner on min whatever the template's
		// origin; a box with MinPoint (-10, -24, -10) asked for min (10, 12, 10) moves by (20, 36,
		// 20).
		part.GlobalPosition += min - part.MinPoint;
		return part;
	}

	static PEPart Run(PEBooleanOperator.OpsTypeT op, PEPart a, PEPart b)
	{
		PEPart result = null;
		bool finished = false;
		PEBooleanOperator.BooleanOperation(op, a, b, p => { finished = true; result = p; });
		// The result comes through a callback, so this fails if it had not run by the time
		// BooleanOperation returned.
		Assert.True(finished);
		return result;
	}

	static void Solid(Vector3 min, Vector3 max, float volume, PEPart part)
	{
		Editor.Near(min, part.MinPoint);
		Editor.Near(max, part.MaxPoint);
		Assert.Equal(volume, Editor.Volume(part), 1);
	}

	[Fact]
	public void UnionSubtractAndIntersectOfTwoOverlappingBoxesGiveTheirSolids()
	{
		Editor.Start();
		PEPart a = Box(Vector3.zero);
		PEPart b = Box(new Vector3(10f, 12f, 10f));

		// Each box holds 20 × 24 × 20 = 9600 and the overlap 10 × 12 × 10 = 1200, so the union is
		// 9600 + 9600 − 1200 = 18000 and the subtraction 9600 − 1200 = 8400.
		Solid(Vector3.zero, new Vector3(30f, 36f, 30f), 18000f, Run(PEBooleanOperator.OpsTypeT.Union, a, b));
		Solid(Vector3.zero, new Vector3(20f, 24f, 20f), 8400f, Run(PEBooleanOperator.OpsTypeT.Subtract, a, b));
		Solid(new Vector3(10f, 12f, 10f), new Vector3(20f, 24f, 20f), 1200f, Run(PEBooleanOperator.OpsTypeT.Intersect, a, b));
		// The operands are left as they were.
		Solid(Vector3.zero, new Vector3(20f, 24f, 20f), 9600f, a);
	}

	[Fact]
	public void TheCsgButtonUnitesTwoSelectedBricksAndUndoSeparatesThem()
	{
		Editor editor = Editor.Start();
		editor.Run(EditJobsTests.DrawBrick(Vector3.zero), EditJobsTests.DrawBrick(new Vector3(40f, 0f, 0f)));
		PEPart first = Editor.Parts[0], second = Editor.Parts[1];

		// Moved beside the first one, the second brick only touches it: intersecting gives nothing.
		editor.Run(EditJobsTests.Click(second.Center), "key w", "key w", "key ctrl+a");
		Assert.Equal(2, SelectionManager.Instance.SelectingCount);
		// HandleCSG is called directly here; the two frames let its "No results" window appear,
		// and the parts stay as they were.
		MenuHandler.Current.HandleCSG(PEBooleanOperator.OpsTypeT.Intersect);
		editor.Run("frames 2");
		Assert.Contains("\"No results\"", editor.Screen());
		Assert.Equal(new[] { first, second }, Editor.Parts);
		editor.Run("click UI Root/PanelForOverlay/OkayWindow(Clone)/Panel/Okay");

		// Moved into it, the two become one solid.
		editor.Run(EditJobsTests.Click(second.Center), "key w", "key a", "key ctrl+a", "click UI Root/SubToolBar/Select/CSG");
		PEPart union = Editor.Parts.Single();
		// The bricks overlap by 10 × 24 × 10 = 2400, so the union holds 9600 + 9600 − 2400 =
		// 16800.
		Solid(new Vector3(-10f, -24f, -10f), new Vector3(20f, 0f, 20f), 16800f, union);
		Assert.True(first.IsRemoved && second.IsRemoved);

		editor.Run("key ctrl+z");
		Assert.Equal(new[] { first, second }, Editor.Parts);
		Assert.True(union.IsRemoved);
		Editor.Near(new Vector3(0f, -24f, 0f), second.MinPoint);
	}
}
