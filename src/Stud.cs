/*
 * Describes a stud connector as a grid of MatrixItem cells sized (height+1) by (width+1), so a
 * height and width of 0 mean a single cell. Both the text and binary readers fill the grid row by
 * row in file order and give each cell this stud as its parent. write/writeBytes emit the height,
 * the width and every cell's altitude and occupied area in that same order. The copy constructor
 * deep-copies every cell and re-parents it to the new stud.
 */
using System;
using UnityEngine;
using System.IO;

// 원래 돌기이지만 이름 바꿀때 IN, OUT을 사용하기 힘들어서
// 돌기를 OUT, 홈을 IN으로 이름 정함

public class Stud : Connectivity
{
    int height; // 높이
    int width; // 폭

    MatrixItem[,] matrixItem;

    public override int Height
    {
        get
        {
            return height;
        }

        set
        {
            height = value;
        }
    }

    public override int Width
    {
        get
        {
            return width;
        }

        set
        {
            width = value;
        }
    }

    public override MatrixItem[,] MatrixItems
    {
        get
        {
            return matrixItem;
        }

        set
        {
            matrixItem = value;
        }
    }

    public Stud() : base()
    {
        height = 0; width = 0;
        // The default stud holds one cell at index [0,0].
        matrixItem = new MatrixItem[1, 1] { { new MatrixItem(this) } };
    }

    public Stud(string line)
    {
        ConnType = PhysicalT.Stud;
        parseString(line);
    }


    public Stud(Stud original) : base(original)
    {
        height = original.height;
        width = original.width;

        // Sizes come from the original's height and width, which must match its grid dimensions.
        matrixItem = new MatrixItem[original.height + 1, original.width + 1];
        for (int i = 0; i < height + 1; ++i)
        {
            for (int j = 0; j < width + 1; ++j)
            {
                matrixItem[i, j] = new MatrixItem(original.matrixItem[i, j]);
                matrixItem[i, j].ParentConn = this;
            }
        }
    }

    public Stud(BinaryReader br)
    {
        ConnType = PhysicalT.Stud;
        parseBytes(br);
    }

    void parseBytes(BinaryReader br)
    {
        base.parseBytes(br);
        // Reads height and width as 16-bit values, then two 16-bit values per cell, in the order
        // writeBytes produces them.
        height = br.ReadInt16();
        width = br.ReadInt16();

        // attr 파일에 등장하는 순서로 구성
        matrixItem = new MatrixItem[height + 1, width + 1];
        for (int i = 0; i < height + 1; ++i)
        {
            for (int j = 0; j < width + 1; ++j)
            {
                matrixItem[i, j] = new MatrixItem(this);
                matrixItem[i, j].Altitude = br.ReadInt16();
                matrixItem[i, j].OccupiedArea = br.ReadInt16();
                // The outer index i is stored as ColumnIndex and j as RowIndex, so cell [i,j] sits
                // at local (j*10, 0, i*10).
                matrixItem[i, j].ColumnIndex = i;
                matrixItem[i, j].RowIndex = j;
            }
        }
    }

    int parseString(string line)
    {
        int index = base.parseString(line);
        string[] data = line.Split(' ');

        // Height and width follow the base fields, and then one token holds every cell as
        // comma-separated alt:area pairs with no spaces, so "0 1 2:4,10:4" gives a grid of 1 by 2
        // cells.
        height = int.Parse(data[index + 1]);
        width = int.Parse(data[index + 2]);

        //여기까지 오면 line은 1 0 2:-1, 1 등으로 구분된 값임
        parseMatrixItem(width, height, data[index + 3]);

        return 0;
    }

    void parseMatrixItem(int width, int height, string holeMatrixString)
    {// 여기로 들어올때 data[index+3]은 1 0 2:-1, 1 등으로 구분된 값임
        matrixItem = new MatrixItem[height + 1, width + 1];
        string[] holeMatrixStrings = holeMatrixString.Split(',');
        int count = 0;

        // With fewer entries than cells, the grid stays allocated but every slot is null; extra
        // entries are ignored.
        if (holeMatrixStrings.Length < (width + 1) * (height + 1))
        {
            return;
        }
        // attr 파일에 등장하는 순서로 구성
        for (int i = 0; i < height + 1; ++i)
        {
            for (int j = 0; j < width + 1; ++j)
            {
                MatrixItem matrixItem = new MatrixItem(this);
                matrixItem.parseString(holeMatrixStrings[count++]);
                this.matrixItem[i, j] = matrixItem;
                matrixItem.ColumnIndex = i;
                matrixItem.RowIndex = j;
            }
        }
    }

    public override string write()
    {
        string bufferString = height.ToString() + " " + width.ToString() + " ";
        for (int i = 0; i < height + 1; ++i)
        {
            for (int j = 0; j < width + 1; ++j)
            {
                // Writes OccupiedArea, not OriginalOccupiedArea.
                bufferString += matrixItem[i, j].Altitude.ToString() + ":" + matrixItem[i, j].OccupiedArea.ToString() + ",";
            }
        }
        return base.write(bufferString.Substring(0, bufferString.Length - 1)); // ","제거
    }

    public override byte[] writeBytes()
    {
        MemoryStream ms = new MemoryStream();
        BinaryWriter bw = new BinaryWriter(ms);
        // Height, width and cell values are cast to short, so values outside the 16-bit range do
        // not survive a round trip.
        bw.Write((short)height);
        bw.Write((short)width);
        for (int i = 0; i < height + 1; ++i)
        {
            for (int j = 0; j < width + 1; ++j)
            {
                bw.Write((short)matrixItem[i, j].Altitude);
                bw.Write((short)matrixItem[i, j].OccupiedArea);
            }
        }
        bw.Flush();
        return writeBytes(ms.ToArray());
    }


}
