/*
 * Adds DataStream helpers, used by the chunk classes, for the magic number and for 16.16
 * fixed-point points.
 */
using System;
using System.Windows.Media.Media3D;
using System.Windows;
using Socrates.IO;

namespace Socrates.Virtualization
{
	public static class DataExtensions
	{
		public static MagicNumber ReadMagicNumber(this DataStream d)
		{
			var magicNum = d.ReadUInt32();
			// Only two magic values are accepted. Anything else throws InvalidDataException
			// instead of returning false, so the exception escapes a chunk's Read.
			if (magicNum != (uint)MagicNumber.Default && magicNum != (uint)MagicNumber.Japanese)
				throw new System.IO.InvalidDataException();
			return (MagicNumber)magicNum;
		}
		public static void Write(this DataStream d, MagicNumber magicNumber)
		{
			d.Write((uint)magicNumber);
		}
		public static Point3D ReadPoint3D(this DataStream d)
		{
			// Each coordinate is a signed 32-bit value divided by 65536, so 98304 reads as 1.5.
			return new Point3D(d.ReadInt32() / 65536D, d.ReadInt32() / 65536D, d.ReadInt32() / 65536D);
		}
		public static void Write(this DataStream d, Point3D point3D)
		{
			// Convert.ToInt32 rounds to the nearest value and throws OverflowException for
			// coordinates outside about ±32768.
			d.Write(Convert.ToInt32(point3D.X * 65536));
			d.Write(Convert.ToInt32(point3D.Y * 65536));
			d.Write(Convert.ToInt32(point3D.Z * 65536));
		}
		public static Point ReadPoint(this DataStream d)
		{
			return new Point(d.ReadInt32() / 65536D, d.ReadInt32() / 65536D);
		}
		public static void Write(this DataStream d, Point point)
		{
			d.Write(Convert.ToInt32(point.X * 65536));
			d.Write(Convert.ToInt32(point.Y * 65536));
		}
	}
}
