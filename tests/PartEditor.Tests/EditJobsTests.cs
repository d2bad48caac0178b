using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

class Tee : StringWriter
{
	public override void WriteLine(string v) { File.AppendAllText("/tmp/tests-edit/step.txt", v + "\n"); base.WriteLine(v); }
}

public class EditJobsTests
{
	static string P(PEPart p) { return p.FileName + " pos " + p.GlobalPosition + " min " + p.MinPoint + " max " + p.MaxPoint + " removed " + p.IsRemoved + " sel " + p.IsSelected; }

	[Fact]
	public void Explore()
	{
		var log = new Tee();
		Editor editor = Editor.Started;
		editor.Reset();
		Viewport vp = ViewportsManager.Instance.CurrentViewport;
		var bc = vp.ViewportBrickControl;
		editor.Run("frames 2");
		System.Console.SetOut(log); System.Console.SetError(log);
		Camera cam = vp.ViewportCamera_go.GetComponent<Camera>();
		Vector3 s = cam.WorldToScreenPoint(Vector3.zero);
		editor.Run("key m", "frames 5");
		log.WriteLine("mode " + ToolManager.Instance.Mode + " " + ToolManager.Instance.SubMode + " drawOn " + DrawBrickManager.Instance.IsOn);
		editor.Run("move " + s.x + " " + s.y, "press " + s.x + " " + s.y + " UI Root/Viewports/Viewport");
		log.WriteLine("dragging " + DrawBrickManager.Instance.IsDragging);
		editor.Run("release " + s.x + " " + s.y, "frames 5");
		foreach (var p in BLPartEditor.Instance.LoadedModel.ChildList) log.WriteLine(P(p));
		editor.Run("key escape", "key escape", "frames 2");
		log.WriteLine("mode " + ToolManager.Instance.Mode + " " + ToolManager.Instance.SubMode + " drawOn " + DrawBrickManager.Instance.IsOn);
		PEPart part = BLPartEditor.Instance.LoadedModel.ChildList.FirstOrDefault();
		if (part != null)
		{
			Vector3 c = cam.WorldToScreenPoint(part.Center);
			log.WriteLine("center " + part.Center + " screen " + c);
			editor.Run("press " + c.x + " " + c.y + " UI Root/Viewports/Viewport");
			log.WriteLine("pressed");
			editor.Run("release " + c.x + " " + c.y);
			log.WriteLine("selected " + SelectionManager.Instance.SelectingCount);
			editor.Run("key d");
			log.WriteLine(P(part));
			editor.Run("key w");
			log.WriteLine(P(part));
			editor.Run("key ctrl+z");
			log.WriteLine(P(part));
			editor.Run("key shift+ctrl+z");
			log.WriteLine(P(part));
			editor.Run("key leftarrow");
			log.WriteLine(P(part) + " rot " + part.GlobalTransformMatrix.MultiplyVector(Vector3.right));
		}
		File.WriteAllText("/tmp/tests-edit/log.txt", log.ToString());
	}
}
