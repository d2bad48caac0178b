using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static Editor;

public class FileJobsTests
{
	const string Overlay = "UI Root/PanelForOverlay";
	const string ImportWindow = Overlay + "/Import_Main(Clone)";
	const string PreferencesWindow = Overlay + "/PreferencesWindow(Clone)";

	static BLPartEditor Loaded { get { return BLPartEditor.Instance; } }

	static string Write(string name, params string[] lines)
	{
		string path = Path.Combine(Editor.WorkFolder, name);
		File.WriteAllLines(path, lines);
		return path;
	}

	[Fact]
	public void OpenReadsPartLDrawAndDatFiles()
	{
		Editor editor = Editor.Started;
		editor.Reset();

		editor.Open(Path.Combine(Editor.HostFolder, "Sample", "sample1.part"));
		Assert.Equal(new[] { "3001.dat", "3005.dat", "3005.dat" }, Parts.Select(p => p.FileName));

		string mpd = Write("open.mpd",
			"0 FILE open.ldr", "0 Name: open.ldr",
			"1 4 0 0 0 1 0 0 0 1 0 0 0 1 3005.dat",
			"1 16 0 -24 0 1 0 0 0 1 0 0 0 1 top.ldr",
			"0 NOFILE",
			"0 FILE top.ldr", "0 Name: top.ldr",
			"1 1 0 0 0 1 0 0 0 1 0 0 0 1 3001.dat",
			"0 NOFILE");
		editor.Open(mpd);
		Assert.Equal(2, Parts.Length);
		PEPart top = Parts[1];
		Assert.Equal("3001.dat", top.Model.ChildList.Single().FileName);
		Assert.Equal(1, top.Model.ChildList.Single().ColorCode);
		Near(new Vector3(80f, 28f, 40f), top.Size);
		Near(new Vector3(0f, -24f, 0f), top.Position);

		// A .dat file opens as one part.
		editor.Open(Path.Combine(Editor.HostFolder, "ldraw", "parts", "3005.dat"));
		Near(new Vector3(20f, 28f, 20f), Parts.Single().Size);
		Assert.False(Loaded.IsLoadedFileChanged);

		// A path that is not there is told and leaves the model open.
		editor.Run("answer " + Path.Combine(Editor.WorkFolder, "missing.part"), "menu Open");
		Assert.Contains("Can not open model", editor.Screen());
		Assert.Single(Parts);
	}

	[Fact]
	public void ImportAddsTheChosenFileAndTriangulatesConcaveObjFaces()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		void Import(string name, params string[] lines)
		{
			editor.Run("click UI Root/MainBar/Import", "click " + ImportWindow + "/File/FileInfo/Choose/Choose", "answer " + Write(name, lines));
			editor.WaitFor(() => editor.Screen().Contains("FileName \"" + name + "\""));
			editor.Run("click " + ImportWindow + "/Bottom/Insert");
		}
		// A square with a notch cut into one side; the face starts at a corner of the notch.
		Import("notch.obj", "v 40 0 40", "v 20 0 10", "v 0 0 40", "v 0 0 0", "v 40 0 0", "f 1 2 3 4 5");

		Assert.DoesNotContain("Import_Main(Clone)", editor.Screen());
		PEPart part = Parts.Single();
		Near(new Vector3(40f, 0f, 40f), part.Size);
		Mesh mesh = part.Model.MeshFace;
		Vector3[] v = mesh.vertices;
		int[] t = mesh.triangles;
		// The face is covered once: every triangle faces the same way and they add up to its area.
		float area = 0f;
		for (int i = 0; i < t.Length; i += 3)
		{
			Vector3 cross = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
			Assert.True(cross.y > 0f, "a triangle turned over: " + v[t[i]] + v[t[i + 1]] + v[t[i + 2]]);
			area += cross.magnitude / 2f;
		}
		Assert.Equal(40f * 40f - 40f * 30f / 2f, area, 3);

		// Negative indices count back from the last vertex read.
		Import("relative.obj", "v 0 0 0", "v 0 0 20", "v 30 0 0", "f -3 -2 -1");
		Assert.Equal(2, Parts.Length);
		Near(new Vector3(30f, 0f, 20f), Parts[1].Size);

		// Imported through the menu handler, a file comes in as one part.
		MenuHandler.Current.ImportFile(Path.Combine(Editor.HostFolder, "Sample", "sample1.part"));
		editor.WaitFor(() => Parts.Length == 3);
		Assert.Equal(3, Parts[2].Model.ChildList.Count());
		Assert.True(Loaded.IsLoadedFileChanged);
	}

	[Fact]
	public void ExportWritesLDrawObjAndConnFiles()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		string part = Write("export.part",
			"0 FILE export.part", "0 Name: export.part", "0 ModelType: Part",
			"1 0x2FF8000 0 0 0 1 0 0 0 1 0 0 0 1 3005.dat",
			"1 16 0 0 0 1 0 0 0 1 0 0 0 1 _conn_part_stud.part",
			"0 NOFILE");
		editor.Open(part);
		string dat = Path.Combine(Editor.WorkFolder, "exported.dat");
		string obj = Path.Combine(Editor.WorkFolder, "exported.obj");
		string conn = Path.Combine(Editor.WorkFolder, "exported.conn");

		editor.Run("answer " + dat, "menu Export As LDraw", "answer " + obj, "menu Export As Obj", "answer " + conn, "menu Export As Conn");

		Assert.Contains(File.ReadAllLines(dat), l => l.StartsWith("1 0x2FF8000 ") && l.EndsWith(" 3005.dat"));
		string[] objLines = File.ReadAllLines(obj);
		Vector3[] points = objLines.Where(l => l.StartsWith("v ")).Select(l => l.Split(' ')).Select(s => new Vector3(float.Parse(s[1]), float.Parse(s[2]), float.Parse(s[3]))).ToArray();
		Near(new Vector3(-10f, -24f, -10f), points.Aggregate((a, b) => Vector3.Min(a, b)));
		Near(new Vector3(10f, 4f, 10f), points.Aggregate((a, b) => Vector3.Max(a, b)));
		Assert.All(objLines.Where(l => l.StartsWith("f ")).SelectMany(l => l.Split(' ').Skip(1)), i => Assert.InRange(int.Parse(i.Split('/')[0]), 1, points.Length));
		// A record of a type not known here ends the reading: its body, shaped as a 1 x 1 stud
		// record, is not read as one.
		byte[] unknownRecord = new byte[2 + 2 + 2 + 12 * 4 + 2 * 2 + 2 * 2];
		unknownRecord[0] = 14;
		unknownRecord[2] = (byte)PhysicalT.Stud;
		using (BinaryReader reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(conn).Concat(unknownRecord).ToArray())))
		{
			Assert.IsType<Stud>(Connectivity.parseConnectivities(reader).Single());
		}
	}

	[Fact]
	public void PreferencesKeepAnAppliedChangeAndDropADiscardedOne()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		const string checkBox = PreferencesWindow + "/Contents/General/NewWizard/CheckBox";
		bool before = Preferences.Instance.BLPartEditorConfig.OpenCreateNew;

		editor.Run("menu Preferences", "click " + checkBox, "click " + PreferencesWindow + "/Contents/Okay");
		Assert.DoesNotContain("PreferencesWindow(Clone)", editor.Screen());
		Assert.Equal(!before, Preferences.Instance.BLPartEditorConfig.OpenCreateNew);

		// Shown again as kept; changed and closed without saving, it goes back.
		editor.Run("menu Preferences");
		Assert.Equal(before ? "checkbox-off" : "checkbox-on", GameObject.Find(checkBox + "/Sprite").GetComponent<UISprite>().spriteName);
		editor.Run("click " + checkBox, "click " + PreferencesWindow + "/Title/CloseButton");
		Assert.Contains("Do you want to save any changes?", editor.Screen());
		editor.Run("click " + Overlay + "/SaveNoCancelMessageDialog(Clone)/Panel/Don't Save");
		Assert.DoesNotContain("PreferencesWindow(Clone)", editor.Screen());
		Assert.Equal(!before, Preferences.Instance.BLPartEditorConfig.OpenCreateNew);

		Preferences.Instance.BLPartEditorConfig.OpenCreateNew = before;
	}

	[Fact]
	public void ExitAsksToSaveAModifiedModelAndCancelKeepsItOpen()
	{
		Editor editor = Editor.Started;
		editor.Reset();
		MenuHandler.Current.ImportFile(Path.Combine(Editor.HostFolder, "Sample", "sample1.part"));
		editor.WaitFor(() => Parts.Length == 1);
		// Unmodified, the quit would go through and end the program the other tests share.
		Assert.True(Loaded.IsLoadedFileChanged);
		const string prompt = Overlay + "/SaveNoCancelMessageDialog(Clone)";

		// The menu's Exit asks first; Cancel goes back to the model.
		editor.Run("menu Exit");
		Assert.Contains("Save changes of this model before closing?", editor.Screen());
		editor.Run("click " + prompt + "/Panel/Cancel");
		Assert.DoesNotContain("SaveNoCancelMessageDialog(Clone)", editor.Screen());
		Assert.False(GameWorld.Current.IsOnExitRoutine);
		Assert.Single(Parts);
	}
}
