/*
 * Gives every chunk a Data property. Reading it runs Write into a fresh stream and returns the
 * bytes, and assigning it runs Read on a stream over the given bytes.
 */
using System;
using System.Linq;
using Socrates.IO;

namespace Socrates.Virtualization
{
	public abstract class DataStreamObject
	{
		protected abstract bool Read(DataStream d);
		protected abstract void Write(DataStream d);

		public byte[] Data
		{
			get
			{
				using (DataStream d = new DataStream())
				{
					Write(d);
					return d.ToArray();
				}
			}
			set
			{
				using (DataStream d = new DataStream(value))
				{
					// A failed parse is only logged, and the object keeps whatever fields Read set
					// before it stopped.
					if (!Read(d))
					{
						Console.WriteLine(string.Format("{0} failed to read DataStreamObject.", this));
					}
				}
			}
		}
	}
}
