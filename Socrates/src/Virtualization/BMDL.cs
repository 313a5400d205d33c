/*
 * Reads and writes a backdrop mesh: a header with vertex and triangle counts, one 32-byte record
 * per vertex and one 32-byte record per triangle. Vertices and TextureCoordinates are parallel
 * lists indexed by vertex, and Triangles is a flat list of index triples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Media3D = System.Windows.Media.Media3D;

namespace Socrates.Virtualization {
    [TargetQuad("BMDL")]
    public class BMDL : VirtualChunk {
        public List<int> Triangles { get; }

        public List<Point> TextureCoordinates { get; }

        public List<Media3D.Point3D> Vertices { get; }

        public List<int> Unks { get; }

        public BMDL() {
            Triangles = new List<int>();
            TextureCoordinates = new List<Point>();
            Vertices = new List<Media3D.Point3D>();

            Unks = new List<int>();
        }

        protected override bool Read(IO.DataStream d) {
            if (d.Length < 48) return false;

            MagicNumber = d.ReadMagicNumber();

            var nVert = d.ReadUInt16();
            var nTris = d.ReadUInt16();

            d.Position = 48;

            // The size must match the counts exactly; for example, 4 vertices and 2 triangles
            // require 48 + 128 + 64 = 240 bytes.
            if (d.Length != 48 + (nVert * 32) + (nTris * 32)) return false;

            // The lists are cleared only after both size checks pass, so a rejected stream leaves
            // the previous mesh in place.
            Vertices.Clear();
            TextureCoordinates.Clear();
            Triangles.Clear();
            Unks.Clear();

            for (int i = 0; i < nVert; i++) {
                Vertices.Add(d.ReadPoint3D());
                TextureCoordinates.Add(d.ReadPoint());

                d.Position += 12;
            }

            for (int i = 0; i < nTris; i++) {
                Triangles.Add(d.ReadUInt16());
                Triangles.Add(d.ReadUInt16());
                Triangles.Add(d.ReadUInt16());

                d.Position += 10;

                Unks.Add(d.ReadInt32());

                d.Position += 12;
            }

            return true;
        }

        protected override void Write(IO.DataStream d) {
            d.Write(MagicNumber);

            // Counts are cast to ushort, so more than 65535 vertices or triangles wrap.
            // TextureCoordinates needs at least as many entries as Vertices, and Triangles.Count
            // must be a multiple of three, or the loops below index past the end.
            d.Write((ushort)Vertices.Count);
            d.Write((ushort)(Triangles.Count / 3));

            d.Write(new byte[40]);

            for (int i = 0; i < Vertices.Count; i++) {
                d.Write(Vertices[i]);
                d.Write(TextureCoordinates[i]);

                d.Write(new byte[12]);
            }

            for (int i = 0; i < Triangles.Count;) {
                d.Write((ushort)Triangles[i++]);
                d.Write((ushort)Triangles[i++]);
                d.Write((ushort)Triangles[i++]);

                d.Write(new byte[10]);
                // Unks is not consulted here; each triangle's integer slot is written as 1.
                d.Write(1);
                d.Write(new byte[12]);
            }
        }
    }
}
