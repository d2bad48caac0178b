/*
 * Each test resets the shared editor, scripts keys, pointer moves and clicks through Run, turning
 * world points into screen points with At, and then asserts on the managers' state: Parts,
 * ViewportsManager, Preferences and UICamera.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

/// <summary>
/// Controls a job needs that the scene, a prefab or the kit holds: the gizmo's handles, the viewport's right-click
/// menu, the length unit's drop-down and the Deco tab's second shape.
/// </summary>
public class ControlJobsTests
{
	const string Viewport = "UI Root/Viewports/Viewport";
	const string Overlay = "UI Root/PanelForOverlay";

	[Fact]
	public void ADragOnASliderHandleMovesTheBrickAlongTheSlider()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		// The brick is drawn with the pointer, then the keys select everything and bring up the
		// gizmo; the three frames let its handles exist before GameObject.Find looks them up.
		editor.Run("key m", "move 640 400 " + Viewport, "press 640 400 " + Viewport, "drag 620 344", "release 620 344", "key v", "key ctrl+a", "key t", "frames 3");
		PEPart brick = Parts.Single();
		Vector3 before = brick.GlobalPosition;
		Transform slider = GameObject.Find("Action Palette Control(Clone)/Slider_Y").transform;
		// on and along are screen points half a unit and forty units up the Y slider from its
		// origin.
		string on = At(slider.position + slider.up * 0.5f);
		string along = At(slider.position + slider.up * 40f);
		// The drag starts a few pixels on, where the pointer then is, as a mouse's first move goes.
		editor.Run("move " + on + " " + Viewport, "press " + on + " " + Viewport, "drag " + At(slider.position + slider.up * 8f), "drag " + along,
			"release " + along);
		// Only the direction is checked: a move of any length along the slider passes, a move off
		// its axis fails.
		Assert.True((brick.GlobalPosition - before).normalized == slider.up, "moved by " + (brick.GlobalPosition - before));
	}

	[Fact]
	public void WithOneViewportTheMenusDeleteViewportDoesNothingAndAPressOnTheViewportClosesTheMenu()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		string items = Viewport + "/ParentPanelGo/PopUpList(Clone)/Scroll View/FlowLayout/";
		// A right press opens the viewport's menu; Logged collects what these commands write so an
		// exception from Delete Viewport shows up in log.
		string log = ViewportInputJobsTests.Logged(editor, "move 640 400 " + Viewport, "press right 640 400 " + Viewport, "release 640 400",
			"click " + items + "Delete Viewport", "press 300 300 " + Viewport, "release 300 300");
		Assert.DoesNotContain("Exception", log);
		Assert.Single(ViewportsManager.Instance.ViewportList);
		Assert.DoesNotContain("PopUpList(Clone)", editor.Screen());
		// The closed menu no longer holds the shortcuts.
		Assert.Empty(UICamera.filterEventNotifyByTag);
	}

	[Fact]
	public void TheLengthUnitIsChosenFromItsDropDown()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		string dropDown = Overlay + "/PreferencesWindow(Clone)/Contents/General/LengthUnit/PanelforDropDownMenu/DropDownMenu";
		LengthUnitT before = Preferences.Instance.BLPartEditorConfig.LengthUnit;
		// Preferences.Instance outlives the test, so the finally puts the old unit back even when
		// an assert fails.
		try
		{
			editor.Run("menu Preferences", "click " + dropDown, "click " + dropDown + "/ParentPanelGo/PopUpList(Clone)/Scroll View/FlowLayout/millimeters",
				"click " + Overlay + "/PreferencesWindow(Clone)/Contents/Okay");
			Assert.Equal(LengthUnitT.MM, Preferences.Instance.BLPartEditorConfig.LengthUnit);
		}
		finally
		{
			Preferences.Instance.BLPartEditorConfig.LengthUnit = before;
		}
	}

	[Fact]
	public void TheDecoTabsSecondShapeIsChosenByItsNumberInThePathAndItsTileInserted()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		string import = Overlay + "/Import_Main(Clone)";
		// "#2" picks the second child of that name under Shape; the thirty frames let the Deco tab
		// build its shape items first.
		editor.Run("menu Import", "click " + import + "/TabBar/Deco", "frames 30", "click " + import + "/Deco/Body/Shape/WizardPart_ShapeItem(Clone)#2");
		editor.WaitFor(() => editor.Screen().Contains("name \"Tile 1 x 1 with Decorated Top (stand-in)\""));
		// Insert raises an update window that must be answered with "Update now" before the part
		// is added.
		editor.Run("frames 30", "click " + import + "/Bottom/Insert", "click " + Overlay + "/UpdateCancelWindow(Clone)/Panel/Update now");
		Assert.Equal("3070btex.dat", Parts.Single().FileName);
	}
}
