/*
 * Grid and length unit helpers. GridType maps to per-axis step sizes, with x and z sharing one
 * step and y having its own. Positions and sizes are snapped to those steps by rounding, flooring
 * or ceiling. For the four grids whose horizontal step is at least Coarse's 20, the snap points
 * are offset by Medium's horizontal step of 10. LengthUnitT maps to factors and labels for
 * converting to and from LDU.
 */
using UnityEngine;

public static class Extenstions
{
    /// <summary>
    /// Any grid not listed, including Fine, gives (1, 1, 1). Keep in step with UnitValueXZ and
    /// UnitValueY.
    /// </summary>
    public static Vector3 UnitValue(this GridType grid)
    {
        if (grid == GridType.Center) return new Vector3(200, 240, 200);
        if (grid == GridType.CoarseX3) return new Vector3(60, 72, 60);
        if (grid == GridType.CoarseX2) return new Vector3(40, 48, 40);
        if (grid == GridType.Coarse) return new Vector3(20, 24, 20);
        if (grid == GridType.Medium) return new Vector3(10, 8, 10);
        if (grid == GridType.MediumFine) return new Vector3(7, 8, 7);
        if (grid == GridType.Fine) return new Vector3(1, 1, 1);

        return Vector3.one;
    }

    public static int UnitValueXZ(this GridType grid)
    {
        if (grid == GridType.Center) return 200;
        if (grid == GridType.CoarseX3) return 60;
        if (grid == GridType.CoarseX2) return 40;
        if (grid == GridType.Coarse) return 20;
        if (grid == GridType.Medium) return 10;
        if (grid == GridType.MediumFine) return 7;

        return 1;
    }

    public static int UnitValueY(this GridType grid)
    {
        if (grid == GridType.Center) return 240;
        if (grid == GridType.CoarseX3) return 72;
        if (grid == GridType.CoarseX2) return 48;
        if (grid == GridType.Coarse) return 24;
        if (grid == GridType.Medium) return 8;
        if (grid == GridType.MediumFine) return 8;

        return 1;
    }

    /// <summary>
    /// On coarse grids, snap points sit at 10 + k·step in x and z. Example: Coarse, x = 33 → 23 /
    /// 20 = 1.15 → 1 → 20 → 30, whereas plain rounding would give 40. Mathf.RoundToInt rounds exact
    /// halves to even.
    /// </summary>
    public static Vector3 RoundToGridUnit(this GridType grid, Vector3 pos)
    {
        Vector3 result = new Vector3();
        int unitValueXZ = UnitValueXZ(grid);
        int unitValueY = UnitValueY(grid);

        // True for Center, CoarseX3, CoarseX2 and Coarse (horizontal step ≥ 20).
        if (unitValueXZ >= UnitValueXZ(GridType.Coarse))
        {
            Vector3 unitAdd = GridType.Medium.UnitValue();
            unitAdd.y = 0;
            Vector3 newPos = pos - unitAdd;
            result.x = Mathf.RoundToInt(newPos.x / unitValueXZ) * unitValueXZ;
            result.y = Mathf.RoundToInt(newPos.y / unitValueY) * unitValueY;
            result.z = Mathf.RoundToInt(newPos.z / unitValueXZ) * unitValueXZ;
            result = result + unitAdd;
        }
        else
        {
            result.x = Mathf.RoundToInt(pos.x / unitValueXZ) * unitValueXZ;
            result.y = Mathf.RoundToInt(pos.y / unitValueY) * unitValueY;
            result.z = Mathf.RoundToInt(pos.z / unitValueXZ) * unitValueXZ;
        }

        return result;
    }

    /// <summary>
    /// Both components use the horizontal step, so the Vector2 is treated as a point in the x–z
    /// plane. No coarse offset is applied.
    /// </summary>
    public static Vector2 RoundToGridUnit(this GridType grid, Vector2 pos)
    {
        Vector2 result = new Vector2();
        int unitValueXZ = UnitValueXZ(grid);

        result.x = Mathf.RoundToInt(pos.x / unitValueXZ) * unitValueXZ;
        result.y = Mathf.RoundToInt(pos.y / unitValueXZ) * unitValueXZ;

        return result;
    }

    /// <summary>
    /// Uses the horizontal step and returns a whole multiple of it.
    /// </summary>
    public static int RoundToGridUnit(this GridType grid, float value)
    {
        int unitValueXZ = UnitValueXZ(grid);
        return Mathf.RoundToInt(value / unitValueXZ) * unitValueXZ;
    }

    /// <summary>
    /// Like RoundToGridUnit but always toward negative infinity, and without the coarse-grid
    /// offset; CeilToGridUnit is the same toward positive infinity.
    /// </summary>
    public static Vector3 FloorToGridUnit(this GridType grid, Vector3 pos)
    {
        Vector3 result = new Vector3();
        int unitValueXZ = UnitValueXZ(grid);
        int unitValueY = UnitValueY(grid);

        result.x = Mathf.FloorToInt(pos.x / unitValueXZ) * unitValueXZ;
        result.y = Mathf.FloorToInt(pos.y / unitValueY) * unitValueY;
        result.z = Mathf.FloorToInt(pos.z / unitValueXZ) * unitValueXZ;

        return result;
    }

    public static Vector3 CeilToGridUnit(this GridType grid, Vector3 pos)
    {
        Vector3 result = new Vector3();
        int unitValueXZ = UnitValueXZ(grid);
        int unitValueY = UnitValueY(grid);

        result.x = Mathf.CeilToInt(pos.x / unitValueXZ) * unitValueXZ;
        result.y = Mathf.CeilToInt(pos.y / unitValueY) * unitValueY;
        result.z = Mathf.CeilToInt(pos.z / unitValueXZ) * unitValueXZ;

        return result;
    }

    /// <summary>
    /// Snaps a part so that its horizontal centre and its top (MaxPoint.y) land on the grid. It
    /// then converts back to the GlobalPosition frame by removing the same offsets.
    /// </summary>
    public static Vector3 PositionRound(this GridType grid, PEPart part, Vector3 pos)
    {
        Vector3 newPos = new Vector3();
        int unitValueXZ = UnitValueXZ(grid);
        int unitValueY = UnitValueY(grid);

        // Shifts pos from the GlobalPosition frame to the part's centre in x and z and to its top
        // in y.
        Vector3 modelPos = pos + part.Center - part.GlobalPosition;
        modelPos.y = pos.y + part.MaxPoint.y - part.GlobalPosition.y;
        Vector3 unitAdd = Vector3.zero;

        if (unitValueXZ >= UnitValueXZ(GridType.Coarse))
        {
            Vector3 partSize = part.Model.Size;
            Vector3 scale = part.Scale;
            partSize.x *= scale.x;
            partSize.z *= scale.z;
            
            // Uses integer division. Coarse, scaled width 60 → 3 steps, odd → offset 10, so the
            // centre lands on 10 + 20k and both edges (±30) fall on multiples of 20. Width 40 → 2,
            // even → no offset, and edges at ±20 already align.
            if (Mathf.RoundToInt(partSize.x) / unitValueXZ % 2 == 1) unitAdd.x = UnitValueXZ(GridType.Medium);
            if (Mathf.RoundToInt(partSize.z) / unitValueXZ % 2 == 1) unitAdd.z = UnitValueXZ(GridType.Medium);
        }

        modelPos -= unitAdd;
        newPos.x = Mathf.RoundToInt(modelPos.x / unitValueXZ) * unitValueXZ;
        newPos.y = Mathf.RoundToInt(modelPos.y / unitValueY) * unitValueY;
        newPos.z = Mathf.RoundToInt(modelPos.z / unitValueXZ) * unitValueXZ;
        newPos += unitAdd;

        newPos.x -= part.Center.x - part.GlobalPosition.x;
        newPos.z -= part.Center.z - part.GlobalPosition.z;
        newPos.y -= part.MaxPoint.y - part.GlobalPosition.y;

        return newPos;
    }

    /// <summary>
    /// Snaps a requested size to whole steps while keeping the part's leftover beyond whole steps.
    /// The signs are saved first and put back at the end, so a negative size stays negative.
    /// </summary>
    public static Vector3 SizeRound(this GridType grid, PEPart part, Vector3 size)
    {
        Vector3 newSize = new Vector3();
        int unitValueXZ = UnitValueXZ(grid);
        int unitValueY = UnitValueY(grid);

        bool negativeX = size.x < 0f;
        bool negativeY = size.y < 0f;
        bool negativeZ = size.z < 0f;

        size = Vector3Util.Abs(size);

        Vector3 scale = part.Scale;
        Vector3 modelSize = part.OriginalModelSize;
        Vector3 minModelSize = part.Model.MinSize;

        modelSize.x *= scale.x;
        modelSize.y *= scale.y;
        modelSize.z *= scale.z;

        Vector3 unitAdd = Vector3.one;
        // Remainder of the scaled original size per step. Example: Coarse, scaled width 50 →
        // remainder 10; requested 73 → 63 → 3.15 → 3 → 60 → final 70.
        unitAdd.x = Mathf.RoundToInt(modelSize.x) % unitValueXZ;
        unitAdd.y = Mathf.RoundToInt(modelSize.y) % unitValueY;
        unitAdd.z = Mathf.RoundToInt(modelSize.z) % unitValueXZ;
        size -= unitAdd;

        newSize.x = Mathf.RoundToInt(size.x / unitValueXZ) * unitValueXZ;
        newSize.y = Mathf.RoundToInt(size.y / unitValueY) * unitValueY;
        newSize.z = Mathf.RoundToInt(size.z / unitValueXZ) * unitValueXZ;

        // If rounding left less than one step, use a full step unless the remainder is non-zero
        // and the unscaled original size is not larger than it; then the result is the remainder
        // alone.
        if (newSize.x < unitValueXZ)
        {
            if (unitAdd.x == 0 || part.OriginalModelSize.x > unitAdd.x)
                newSize.x = unitValueXZ;
            else newSize.x = 0;
        }
        if (newSize.y < unitValueY)
        {
            if (unitAdd.y == 0 || part.OriginalModelSize.y > unitAdd.y)
                newSize.y = unitValueY;
            else newSize.y = 0;
        }
        if (newSize.z < unitValueXZ)
        {
            if (unitAdd.z == 0 || part.OriginalModelSize.z > unitAdd.z)
                newSize.z = unitValueXZ;
            else newSize.z = 0;
        }

        newSize = newSize + unitAdd;

        // Never smaller than Model.MinSize on any axis, applied after the remainder is added back.
        if (newSize.x < minModelSize.x) newSize.x = minModelSize.x;
        if (newSize.y < minModelSize.y) newSize.y = minModelSize.y;
        if (newSize.z < minModelSize.z) newSize.z = minModelSize.z;

        if (negativeX) newSize.x = newSize.x * -1f;
        if (negativeY) newSize.y = newSize.y * -1f;
        if (negativeZ) newSize.z = newSize.z * -1f;

        return newSize;
    }
}

public static class LengthExtenstions
{
    /// <summary>
    /// LDU per unit: 20 per stud, 2.5 per millimetre, 64 per inch. Any other value is 1, meaning
    /// raw LDU.
    /// </summary>
    public static float UnitValue(this LengthUnitT unit)
    {
        if (unit == LengthUnitT.LDU) return 20f;
        if (unit == LengthUnitT.MM) return 2.5f;
        if (unit == LengthUnitT.Inches) return 64f;

        return 1f;
    }

    /// <summary>
    /// Must stay the exact reciprocal of UnitValue (1/20, 1/2.5, 1/64), or converting there and
    /// back will drift.
    /// </summary>
    public static float InverseUnitValue(this LengthUnitT unit)
    {
        if (unit == LengthUnitT.LDU) return 0.05f;
        if (unit == LengthUnitT.MM) return 0.4f;
        if (unit == LengthUnitT.Inches) return 0.015625f;

        return 1.0f;
    }

    /// <summary>
    /// Example: LengthUnitT.LDU with (40, 0, 20) → (2, 0, 1).
    /// </summary>
    public static Vector3 GetUnitFromLDU(this LengthUnitT unit, Vector3 vectorInLDU)
    {
        float inverse = InverseUnitValue(unit);
        return new Vector3(vectorInLDU.x * inverse, vectorInLDU.y * inverse, vectorInLDU.z * inverse);
    }

    /// <summary>
    /// Multiplies by UnitValue, despite the local's name: 2 studs → 40 LDU.
    /// </summary>
    public static Vector3 GetLDUFromUnit(this LengthUnitT unit, Vector3 vectorInUnit)
    {
        float inverse = UnitValue(unit);
        return new Vector3(vectorInUnit.x * inverse, vectorInUnit.y * inverse, vectorInUnit.z * inverse);
    }

    public static string UnitString(this LengthUnitT unit)
    {
        if (unit == LengthUnitT.LDU) return "studs";
        if (unit == LengthUnitT.MM) return "mm";
        if (unit == LengthUnitT.Inches) return "inches";

        return "LDU";
    }

    /// <summary>
    /// Same as UnitString except that millimetres are spelled out.
    /// </summary>
    public static string UnitStringToSelection(this LengthUnitT unit)
    {
        if (unit == LengthUnitT.LDU) return "studs";
        if (unit == LengthUnitT.MM) return "millimeters";
        if (unit == LengthUnitT.Inches) return "inches";

        return "LDU";
    }
}
