/*
 * Describes a hole connection point that carries a grid of MatrixItem cells sized (height + 1) by
 * (width + 1), each holding an altitude and an occupied-area value. The grid comes from a
 * comma-separated text field, a binary stream, or a deep copy of another hole; parsed and copied
 * cells are linked to this hole. write and writeBytes walk the grid in the same row-major order
 * the parsers read it.
 */
using UnityEngine;
using System.IO;

public class Hole : Connectivity {
    private int height;
    private int width;
    /// <summary>
    /// height and width count steps, not cells, so the array is (height + 1) by (width + 1); the
    /// first index runs over height.
    /// </summary>
    private MatrixItem[,] matrixItem;

    public override int Height {
        get {
            return height;
        }
        set {
            height = value;
        }
    }

    public override int Width {
        get {
            return width;
        }

        set {
            width = value;
        }
    }

    public override MatrixItem[,] MatrixItems {
        get {
            return matrixItem;
        }

        set {
            matrixItem = value;
        }
    }

    public Hole() {
        this.height = 0;
        this.width = 0;
        // A 0 by 0 hole still holds one cell, consistent with the +1 sizing.
        this.matrixItem = new MatrixItem[1, 1] { { new MatrixItem(this) } };
    }

    public Hole(string line) {
        this.ConnType = PhysicalT.Hole;
        this.parseString(line);
    }

    public Hole(Hole original) : base(original) {
        this.height = original.height;
        this.width = original.width;

        // Each cell is copied, pointed at the new hole, and cleared of anything it had cached, so
        // the copy shares no cells with the original.
        this.matrixItem = new MatrixItem[original.height + 1, original.width + 1];
        for (int i = 0; i < this.height+1; i++) {
            for (int j = 0; j < this.width+1; j++) {
                this.matrixItem[i, j] = new MatrixItem(original.matrixItem[i, j]);
                this.matrixItem[i, j].ParentConn = this;
                this.matrixItem[i, j].ClearCache();
            }
        }
    }

    public Hole(BinaryReader br) {
        ConnType = PhysicalT.Hole;
        parseBytes(br);
    }

    /// <summary>
    /// Layout: Int16 height, Int16 width, then two Int16 values per cell in row-major order.
    /// </summary>
    private void parseBytes(BinaryReader br) {
        base.parseBytes(br);
        height = br.ReadInt16();
        width = br.ReadInt16();
        matrixItem = new MatrixItem[height + 1, width + 1];
        for(int i = 0; i < height + 1; ++i) {
            for(int j = 0; j < width + 1; ++j) {
                matrixItem[i, j] = new MatrixItem(this);
                matrixItem[i, j].Altitude = br.ReadInt16();
                matrixItem[i, j].OccupiedArea = br.ReadInt16();
                // ColumnIndex receives the first array index and RowIndex the second.
                matrixItem[i, j].ColumnIndex = i;
                matrixItem[i, j].RowIndex = j;
            }
        }
    }

    /// <summary>
    /// Expects height, width, then one comma-joined cell string with no spaces at tokens index + 1
    /// to index + 3.
    /// </summary>
    private int parseString(string line) {
        int index = base.parseString(line);

        string[] tokens = line.Split(' ');
        this.height = int.Parse(tokens[index + 1]);
        this.width = int.Parse(tokens[index + 2]);

        this.parseMatrixItem(this.width, this.height, tokens[index + 3]);

        return 0;
    }

    private void parseMatrixItem(int width, int height, string holeMatrixString) {
        this.matrixItem = new MatrixItem[height + 1, width + 1];

        string[] holeMatrixValue = holeMatrixString.Split(',');
        int count = 0;
        // Example: height 1 and width 2 need 2 * 3 = 6 values. With fewer, this returns early and
        // leaves every array slot null. Extra values are ignored.
        if (holeMatrixValue.Length < (width + 1) * (height + 1)) { return; }
        for (int i = 0; i < height + 1; i++) {
            for (int j = 0; j < width + 1; j++) {
                MatrixItem matrixItem = new MatrixItem(this);
                string parseString = holeMatrixValue[count++];
                matrixItem.parseString(parseString);
                this.matrixItem[i, j] = matrixItem;
                matrixItem.ColumnIndex = i;
                matrixItem.RowIndex = j;
            }
        }
    }

    public override string write() {
		string line = height.ToString() + " " + width.ToString() + " ";
		for (int i = 0; i < height + 1; i++) {
			for (int j = 0; j < width + 1; j++) {
				line += matrixItem[i, j].Altitude.ToString() + ":" + matrixItem[i, j].OccupiedArea.ToString() + ",";
			}
		}

        // Each cell adds "altitude:area," and the last comma is cut off; for example a 0 by 1 grid
        // writes "0 1 a:b,c:d".
        return write(line.Substring(0, line.Length - 1));
    }

    public override byte[] writeBytes() {
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);
        // Dimensions and cell values are narrowed to 16 bits to match parseBytes.
        bw.Write((short)height);
        bw.Write((short)width);
        for (int i=0; i<height+1; i++ ) {
            for(int j=0; j<width+1; j++ ) {
                bw.Write((short)matrixItem[i, j].Altitude);
                bw.Write((short)matrixItem[i, j].OccupiedArea);
            }
        }
        bw.Flush();

        return writeBytes(ms.ToArray());
    }
}
