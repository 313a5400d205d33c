/*
 * Models GGST entries that share a 32-bit Id and a type marker. GgstTbox parses a fixed 12-byte
 * record with marker 2. GgstSimple keeps any other marker and its trailing bytes unchanged so they
 * can be written back.
 */
using System;
using Socrates.IO;

namespace Socrates.Virtualization
{
	public abstract class GgstEntry : DataStreamObject
	{
		static Random rand;
		static GgstEntry()
		{
			rand = new Random(DateTime.Now.Millisecond);
		}
		/// <summary>
		/// Each new entry gets a random Id built from two 16-bit halves, each 0 to 65534; Read
		/// overwrites it.
		/// </summary>
		public UInt32 Id { get; set; } = (UInt32)(rand.Next(0, UInt16.MaxValue) | (rand.Next(0, UInt16.MaxValue) << 16));
		public abstract uint Marker { get; }
	}

	class GgstSimple : GgstEntry
	{
		uint marker;
		byte[] data;
		public override uint Marker { get { return marker; } }

		protected override bool Read(DataStream d)
		{
			Id = d.ReadUInt32();
			marker = d.ReadUInt32();
			// Everything after the 8-byte Id and marker is kept as opaque bytes.
			data = d.ReadBytes((int)(d.Length - 8));

			return true;
		}

		protected override void Write(DataStream d)
		{
			d.Write(Id);
			d.Write(Marker);
			d.Write(data);
		}
	}

	public class GgstTbox : GgstEntry
	{
		public override uint Marker { get { return 0x00000002; } }
		public uint Unk { get; set; }

		protected override bool Read(DataStream d)
		{
			if (d.Length != 12)
				return false;

			Id = d.ReadUInt32();
			if (d.ReadUInt32() != Marker)
				return false;

			Unk = d.ReadUInt32();

			return true;
		}

		protected override void Write(DataStream d)
		{
			d.Write(Id);
			d.Write(Marker);
			d.Write(Unk);
		}
	}
}
