using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PartEditor.Player;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program as the player starts it: its scene built by the player's code, started once for the
/// whole test run (the editor's singletons live as long as the process), and driven with the
/// player's own input words.
/// </summary>
public class Editor
{
	public static readonly string RepoRoot = FindRepoRoot();
	public static readonly string HostFolder = Path.Combine(RepoRoot, "stubs", "host-app");
	public static readonly string WorkFolder = Path.Combine(Path.GetTempPath(), "PartEditor.Tests." + Guid.NewGuid().ToString("N"));

	static Editor s_started;

	/// <summary>
	/// What the first start printed, before any test ran.
	/// </summary>
	public readonly string FirstScreen;

	Editor()
	{
		Directory.CreateDirectory(WorkFolder);
		string data = Path.Combine(WorkFolder, "data");
		// The host's cache of part paths as an interrupted write leaves it, empty: the parts are found
		// without it.
		Directory.CreateDirectory(data);
		File.WriteAllText(Path.Combine(data, "cachedLibraryPath.txt"), "");
		Program.Configure(data);
		Scene.Build();
		MenuCommand.Register();
		for (int i = 0; i < Program.StartFrames; i++)
		{
			PlayerLoop.Frame();
		}
		FirstScreen = Screen();
		// On a first start the editor asks for the host program's folder.
		Run("click UI Root/PanelForOverlay/OkayWindow(Clone)/Panel/Okay", "answer " + HostFolder, "frames 5");
	}

	public static Editor Started
	{
		get
		{
			if (s_started == null)
			{
				s_started = new Editor();
			}
			return s_started;
		}
	}

	/// <summary>
	/// The open model's parts, less those taken out and the tools' preview part.
	/// </summary>
	public static PEPart[] Parts { get { return BLPartEditor.Instance.LoadedModel.ChildList.Where(p => !p.IsRemoved && !p.IsForTool).ToArray(); } }

	/// <summary>
	/// The editor with a new, empty model (see Reset), once no pop-up holds the keys any more.
	/// </summary>
	public static Editor Start()
	{
		Editor editor = Started;
		editor.Reset();
		editor.WaitFor(() => UICamera.filterEventNotifyByTag.Count == 0);
		return editor;
	}

	/// <summary>
	/// Runs input lines as the player reads them from its standard input.
	/// </summary>
	public void Run(params string[] lines)
	{
		PlayerLoop.Run(new StringReader(string.Join("\n", lines) + "\n"));
	}

	/// <summary>
	/// The player's screen: the active hierarchy with the visible labels.
	/// </summary>
	public string Screen()
	{
		var text = new StringWriter();
		PlayerLoop.Print(text);
		return text.ToString();
	}

	/// <summary>
	/// Closes every window on the overlay, starts a new, empty model, and goes back to the shape
	/// tool's selection and the default view.
	/// </summary>
	public void Reset()
	{
		foreach (string panel in new[] { "PanelForOverlay", "PanelForOverlayDepth1" })
		{
			Transform overlay = GameObject.Find(panel).transform;
			for (int i = 0; i < overlay.childCount; i++)
			{
				UnityEngine.Object.Destroy(overlay.GetChild(i).gameObject);
			}
		}
		Run("frames 1");
		BLPartEditor.Instance.newEmptyModel();
		UndoRedoManager.Instance.Clear();
		ToolManager.Instance.Mode = ToolModeT.Shape;
		ToolManager.Instance.SubMode = ToolSubModeT.Select;
		ViewportsManager.Instance.CurrentViewport.SetCameraOrientation(CameraOrientationT.Free);
		ViewportsManager.Instance.CurrentViewport.OrbitControl.reset();
		Run("frames 2");
	}

	/// <summary>
	/// Where a world point shows in the current viewport, up pixels higher, as the pointer words take it ("X Y").
	/// </summary>
	public static string At(Vector3 world, float up = 0f)
	{
		Vector3 s = ViewportsManager.Instance.CurrentViewport.OrbitControl.GetComponent<Camera>().WorldToScreenPoint(world);
		return s.x.ToString("F1", CultureInfo.InvariantCulture) + " " + (s.y + up).ToString("F1", CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Opens the file from the File menu and runs frames until it is loaded.
	/// </summary>
	public void Open(string path)
	{
		Run("answer " + path, "menu Open");
		WaitForOpened(path);
	}

	/// <summary>
	/// Saves the model with Save As under the name in the work folder and reads the file back.
	/// </summary>
	public string[] SaveAs(string name)
	{
		string path = Path.Combine(WorkFolder, name);
		Run("answer " + path, "menu Save As", "frames 2");
		return File.ReadAllLines(path);
	}

	/// <summary>
	/// Runs frames until the file at the path is the open model, loaded with all its parts.
	/// </summary>
	public void WaitForOpened(string path)
	{
		PEModelLibrary library = PEModelLibrary.Instance;
		BLPartEditor loaded = BLPartEditor.Instance;
		WaitFor(() => loaded.LoadedPEFile.Path == path && library.IsModelLoaded(loaded.LoadedModel.FileName, false)
			&& loaded.LoadedModel.ChildList.All(library.IsPartLoaded) && !GameWorld.Current.IsOnOpenOrLoadingModel);
	}

	/// <summary>
	/// Runs frames until the condition holds (background loaders finish on their own threads).
	/// </summary>
	public void WaitFor(Func<bool> condition, int maxFrames = 2000)
	{
		for (int i = 0; i < maxFrames && !condition(); i++)
		{
			PlayerLoop.Frame();
		}
		Assert.True(condition(), "the editor did not get there in " + maxFrames + " frames");
	}

	/// <summary>
	/// Asserts that two points are within the tolerance of each other.
	/// </summary>
	public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.01f)
	{
		Assert.True((expected - actual).magnitude < tolerance, "expected " + expected.ToString("F4") + " but got " + actual.ToString("F4"));
	}

	/// <summary>
	/// The volume a part's faces enclose, summed over the part and its descendants.
	/// </summary>
	public static float Volume(PEPart part)
	{
		float volume = 0f;
		Mesh mesh = part.Model.MeshFace;
		if (mesh != null)
		{
			Matrix4x4 m = part.GlobalTransformMatrix;
			Vector3[] v = mesh.vertices;
			int[] t = mesh.triangles;
			for (int i = 0; i + 2 < t.Length; i += 3)
			{
				volume += Vector3.Dot(m.MultiplyPoint3x4(v[t[i]]), Vector3.Cross(m.MultiplyPoint3x4(v[t[i + 1]]), m.MultiplyPoint3x4(v[t[i + 2]]))) / 6f;
			}
		}
		foreach (PEPart child in part.Model.ChildList)
		{
			volume += Volume(child);
		}
		return volume;
	}

	static string FindRepoRoot()
	{
		string dir = AppDomain.CurrentDomain.BaseDirectory;
		while (dir != null && !File.Exists(Path.Combine(dir, "PartEditor.sln")))
		{
			dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
		}
		return dir;
	}
}
