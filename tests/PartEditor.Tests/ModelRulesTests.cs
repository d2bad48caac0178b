using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ModelRulesTests
{
	[Fact]
	public void ATwoModelMpdIsWrittenBackAsItWasRead()
	{
		Editor editor = Editor.Started;
		string path = Path.Combine(Editor.WorkFolder, "round.mpd");
		File.WriteAllLines(path, new[]
		{
			"0 FILE round.ldr", "0 Round trip", "0 Name: round.ldr", "0 Author: Tester",
			"1 4 0 0 0 1 0 0 0 1 0 0 0 1 3005.dat",
			"1 16 20 -24 10 0 0 1 0 1 0 -1 0 0 wall.ldr",
			"0 STEP",
			"1 1 -40 0 0 1 0 0 0 1 0 0 0 1 3001.dat",
			"0 NOFILE",
			"0 FILE wall.ldr", "0 Wall", "0 Name: wall.ldr", "0 Author: Tester",
			"1 14 0 0 0 1 0 0 0 1 0 0 0 1 3005.dat",
			"1 14 0 -24 0 1 0 0 0 1 0 0 0 1 3005.dat",
			"0 NOFILE",
		});

		// As the editor opens a file: the sub-models of the file read before are dropped first.
		LDrawModelLibrary.Instance.ClearCustomModelLibrary();
		LDrawFile read = new LDrawFile(path);
		Assert.Equal(new[] { "round.ldr", "wall.ldr" }, read.SubModels.Select(m => m.FileName));
		LDrawPart placed = read.ActiveModel.SubLDrawPartsList[1];
		Assert.Same(read.SubModels[1], placed.Model);
		string written = read.write(false);
		Assert.Contains("0 FILE wall.ldr", written);
		Assert.Contains("1 16 20.000000 -24.000000 10.000000 0.000000 0.000000 1.000000 0.000000 1.000000 0.000000 -1.000000 0.000000 0.000000 wall.ldr", written);
		Assert.Contains("0 STEP", written);

		string again = Path.Combine(Editor.WorkFolder, "round-again.mpd");
		File.WriteAllText(again, written);
		LDrawModelLibrary.Instance.ClearCustomModelLibrary();
		Assert.Equal(written, new LDrawFile(again).write(false));
	}

	[Fact]
	public void LDrawColourFieldsReadAsDecimalCodesOrDirectColours()
	{
		Editor editor = Editor.Started;
		LDrawFile file = new LDrawFile();
		file.initWithLines(new[]
		{
			"0 Colours", "0 Name: colours.ldr",
			"1 4 0 0 0 1 0 0 0 1 0 0 0 1 3005.dat",
			"1 0x2FF8000 20 0 0 1 0 0 0 1 0 0 0 1 3005.dat",
			"1 0X2ff8000 40 0 0 1 0 0 0 1 0 0 0 1 3005.dat",
			"1 0x2004080 60 0 0 1 0 0 0 1 0 0 0 1 3005.dat",
		});
		int[] codes = file.ActiveModel.SubLDrawPartsList.Select(p => p.ColorCode).ToArray();

		Assert.Equal(4, codes[0]);
		Assert.Equal(new Color(0xC4 / 255f, 0x28 / 255f, 0x1C / 255f, 1f), ColorLibrary.Instance.GetColorForLDrawCode(4));
		// A direct colour gets a code of its own, outside the table's, the same for the same colour.
		Assert.True(codes[1] < 0);
		Assert.Equal(codes[1], codes[2]);
		Assert.NotEqual(codes[1], codes[3]);
		Assert.Equal("FF8000", ColorLibrary.Instance.GetStudioColorForLDrawCode(codes[1]).toRGBHexString());
		Assert.Equal(new Color(0f, 0x40 / 255f, 0x80 / 255f, 1f), ColorLibrary.Instance.GetColorForLDrawCode(codes[3]));
	}
}
