using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class CsgTests
{
	static PEPart Box(Vector3 min)
	{
		PEPart part = DrawBrickManager.Instance.CreatePart(0, new Vector3(20f, 24f, 20f));
		part.GlobalPosition += min - part.MinPoint;
		return part;
	}

	static float Volume(PEPart part)
	{
		Mesh mesh = part.Model.MeshFace;
		Matrix4x4 m = part.GlobalTransformMatrix;
		Vector3[] v = mesh.vertices;
		int[] t = mesh.triangles;
		float sum = 0f;
		for (int i = 0; i + 2 < t.Length; i += 3)
		{
			Vector3 a = m.MultiplyPoint3x4(v[t[i]]), b = m.MultiplyPoint3x4(v[t[i + 1]]), c = m.MultiplyPoint3x4(v[t[i + 2]]);
			sum += Vector3.Dot(a, Vector3.Cross(b, c)) / 6f;
		}
		return Mathf.Abs(sum);
	}

	static string Click(PEPart part)
	{
		Camera cam = ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.GetComponent<Camera>();
		Vector3 s = cam.WorldToScreenPoint(part.Center);
		return "press " + s.x + " " + s.y + " UI Root/Viewports/Viewport\nrelease " + s.x + " " + s.y;
	}

	static string Draw(Vector3 world)
	{
		Camera cam = ViewportsManager.Instance.CurrentViewport.ViewportCamera_go.GetComponent<Camera>();
		Vector3 s = cam.WorldToScreenPoint(world);
		return "press " + s.x + " " + s.y + " UI Root/Viewports/Viewport\nrelease " + s.x + " " + s.y;
	}

	[Fact]
	public void Explore2()
	{
		var log = new StringWriter();
		Editor editor = Editor.Started;
		editor.Reset();
		var bc = ViewportsManager.Instance.CurrentViewport.ViewportBrickControl;
		editor.Run("frames 2");
		System.Console.SetOut(log); System.Console.SetError(log);
		editor.Run("key m", Draw(Vector3.zero), Draw(new Vector3(40f, 0f, 0f)), "key escape");
		foreach (var p in BLPartEditor.Instance.LoadedModel.ChildList) log.WriteLine(p.FileName + " " + p.MinPoint + p.MaxPoint);
		PEPart second = BLPartEditor.Instance.LoadedModel.ChildList.Last();
		editor.Run(Click(second), "key w", "key w", "key w", "key a", "key ctrl+a", "frames 2");
		log.WriteLine("moved " + second.MinPoint + " sel " + SelectionManager.Instance.SelectingCount);
		editor.Run("click UI Root/SubToolBar/Select/CSG");
		foreach (var p in BLPartEditor.Instance.LoadedModel.ChildList) log.WriteLine(p.FileName + " " + p.MinPoint + p.MaxPoint + " removed " + p.IsRemoved + (p.IsRemoved ? "" : " vol " + Volume(p)));
		editor.Run("key ctrl+z");
		foreach (var p in BLPartEditor.Instance.LoadedModel.ChildList) log.WriteLine(p.FileName + " " + p.MinPoint + p.MaxPoint + " removed " + p.IsRemoved);
		log.WriteLine(editor.Screen());
		File.WriteAllText("/tmp/tests-edit/log2.txt", log.ToString());
	}

	[Fact]
	public void Explore()
	{
		var log = new StringWriter();
		Editor editor = Editor.Started;
		editor.Reset();
		System.Console.SetOut(log); System.Console.SetError(log);
		PEPart a = Box(Vector3.zero);
		PEPart b = Box(new Vector3(10f, 12f, 10f));
		log.WriteLine("a " + a.MinPoint + a.MaxPoint + " vol " + Volume(a) + " b " + b.MinPoint + b.MaxPoint + " " + a.FileName);
		foreach (var op in new[] { PEBooleanOperator.OpsTypeT.Union, PEBooleanOperator.OpsTypeT.Subtract, PEBooleanOperator.OpsTypeT.Intersect })
		{
			PEPart result = null;
			bool called = false;
			PEBooleanOperator.BooleanOperation(op, a, b, p => { called = true; result = p; });
			log.WriteLine(op + " called " + called + (result == null ? " null" : " " + result.MinPoint + result.MaxPoint + " vol " + Volume(result)));
		}
		PEPart c = Box(new Vector3(20f, 0f, 0f));
		PEPart r2 = null; bool called2 = false;
		PEBooleanOperator.BooleanOperation(PEBooleanOperator.OpsTypeT.Intersect, a, c, p => { called2 = true; r2 = p; });
		log.WriteLine("touch called " + called2 + " " + (r2 == null));
		File.WriteAllText("/tmp/tests-edit/log2.txt", log.ToString());
	}
}
