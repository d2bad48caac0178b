using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes the collider file (.col) of the file's active model: the boxes ColliderGenerator fills
/// the model with, one "9" line each, in the same frame as the exported part.
/// </summary>
public class ColliderFromPEFile : ExporterOfPEFile
{
	public static void WriteColliderToBuilder(StringBuilder stringBuilder, PEFile file, string filePath, bool hasOneSelectedPart, bool preserveOrigin)
	{
		if (file == null || file.ActiveModel == null)
		{
			return;
		}

		Matrix4x4 coordMatrix = NormalizeMatrix(file.ActiveModel, hasOneSelectedPart, preserveOrigin);
		List<PartColliderBox> boxes = ColliderGenerator.Instance.GenerateCollider(file.ActiveModel, coordMatrix);

		// A type-0 line, which the collider reader skips.
		if (!string.IsNullOrEmpty(filePath))
		{
			stringBuilder.AppendFormat("0 Name: {0}\r\n", Path.GetFileName(filePath));
		}
		foreach (PartColliderBox box in boxes)
		{
			stringBuilder.Append(box.Write());
			stringBuilder.Append("\r\n");
		}
	}
}
