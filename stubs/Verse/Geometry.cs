// Stand-in for the host game: cell coordinates, rectangles and rotations on the map grid.
using System;
using System.Collections.Generic;

namespace Verse
{
    public struct IntVec2
    {
        public int x;
        public int z;

        public IntVec2(int x, int z)
        {
            this.x = x;
            this.z = z;
        }
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);

        public bool Equals(IntVec3 other) => this == other;
        public override bool Equals(object obj) => obj is IntVec3 other && this == other;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Rot4 : IEquatable<Rot4>
    {
        private readonly byte rotInt;

        public Rot4(int rotInt)
        {
            this.rotInt = (byte)(((rotInt % 4) + 4) % 4);
        }

        public int AsInt => rotInt;
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public static Rot4 Random => new Rot4(Rand.RangeInclusive(0, 3));
        public bool IsHorizontal => rotInt == 1 || rotInt == 3;

        public static bool operator ==(Rot4 a, Rot4 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rotInt != b.rotInt;
        public bool Equals(Rot4 other) => this == other;
        public override bool Equals(object obj) => obj is Rot4 other && this == other;
        public override int GetHashCode() => rotInt;
    }

    public struct CellRect : IEquatable<CellRect>
    {
        public int minX;
        public int maxX;
        public int minZ;
        public int maxZ;

        public CellRect(int minX, int minZ, int width, int height)
        {
            this.minX = minX;
            this.minZ = minZ;
            maxX = minX + width - 1;
            maxZ = minZ + height - 1;
        }

        public static CellRect Empty => new CellRect(0, 0, 0, 0);
        public int Width => maxX - minX + 1;
        public int Height => maxZ - minZ + 1;
        public int Area => IsEmpty ? 0 : Width * Height;
        public bool IsEmpty => Width <= 0 || Height <= 0;
        public IntVec3 CenterCell => new IntVec3(minX + Width / 2, 0, minZ + Height / 2);
        public IntVec3 Min => new IntVec3(minX, 0, minZ);
        public IntVec3 Max => new IntVec3(maxX, 0, maxZ);

        public IEnumerable<IntVec3> Cells
        {
            get
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        yield return new IntVec3(x, 0, z);
                    }
                }
            }
        }

        public IEnumerable<IntVec3> EdgeCells
        {
            get
            {
                // Edge cells come out here in row order, unlike the game's CellRect, which walks
                // the border in order around the rect.
                foreach (IntVec3 c in Cells)
                {
                    if (c.x == minX || c.x == maxX || c.z == minZ || c.z == maxZ)
                    {
                        yield return c;
                    }
                }
            }
        }

        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;

        public CellRect ContractedBy(int n) => ExpandedBy(-n);

        public CellRect ExpandedBy(int n)
        {
            CellRect r = this;
            r.minX -= n;
            r.minZ -= n;
            r.maxX += n;
            r.maxZ += n;
            return r;
        }

        public bool Overlaps(CellRect other)
        {
            if (IsEmpty || other.IsEmpty)
            {
                return false;
            }

            return minX <= other.maxX && other.minX <= maxX && minZ <= other.maxZ && other.minZ <= maxZ;
        }

        public bool InBounds(Map map) => minX >= 0 && minZ >= 0 && maxX < map.Size.x && maxZ < map.Size.z;

        /// <summary>Clips this rect to the map in place (the mod calls it for that) and returns it.</summary>
        public CellRect ClipInsideMap(Map map)
        {
            minX = Math.Max(minX, 0);
            minZ = Math.Max(minZ, 0);
            maxX = Math.Min(maxX, map.Size.x - 1);
            maxZ = Math.Min(maxZ, map.Size.z - 1);
            return this;
        }

        public static bool operator ==(CellRect a, CellRect b) => a.minX == b.minX && a.maxX == b.maxX && a.minZ == b.minZ && a.maxZ == b.maxZ;
        public static bool operator !=(CellRect a, CellRect b) => !(a == b);
        public bool Equals(CellRect other) => this == other;
        public override bool Equals(object obj) => obj is CellRect other && this == other;
        public override int GetHashCode() => HashCode.Combine(minX, maxX, minZ, maxZ);
        public override string ToString() => "(" + minX + "," + minZ + " " + Width + "x" + Height + ")";
    }
}
