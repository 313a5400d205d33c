/*
 * Treats an entry's raw Data bytes as consecutive four-byte slots. Slot 0 is exposed as a key, and
 * slots 1 to 6 as actor fields, through explicit interface members. Callers pick a view with
 * AsGSTKeyEntry or AsGSTActorEntry.
 */
using System;
using System.Text;
using System.Linq;



namespace Socrates.Virtualization
{
	public class GSTEntry : IGSTEntry, IGSTKeyEntry, IGSTActorEntry
	{
		public String String { get; set; }
		public Byte[] Data { get; set; }

		uint IGSTKeyEntry.Key
		{
			get { return BitConverter.ToUInt32(GetBytes(0), 0); }
			set { SetBytes(value, 0); }
		}

		uint IGSTActorEntry.Appearances
		{
			get { return BitConverter.ToUInt32(GetBytes(1), 0); }
			set { SetBytes(value, 1); }
		}

		uint IGSTActorEntry.TargetType
		{
			get { return BitConverter.ToUInt32(GetBytes(2), 0); }
			set { SetBytes(value, 2); }
		}

		uint IGSTActorEntry.CollectionID
		{
			get { return BitConverter.ToUInt32(GetBytes(3), 0); }
			set { SetBytes(value, 3); }
		}

		uint IGSTActorEntry.Unk1
		{
			get { return BitConverter.ToUInt32(GetBytes(4), 0); }
			set { SetBytes(value, 4); }
		}

		Quad IGSTActorEntry.TargetQuad
		{
			// The four characters are stored in reverse order, so both the getter and the setter
			// reverse them.
			get { return new string(GetBytes(5).Select(b => (char)b).Reverse().ToArray()); }
			set { SetBytes(value.ToCharArray().Select(c => (byte)c).Reverse().ToArray(), 5); }
		}

		uint IGSTActorEntry.TargetID
		{
			get { return BitConverter.ToUInt32(GetBytes(6), 0); }
			set { SetBytes(value, 6); }
		}

		public IGSTKeyEntry AsGSTKeyEntry()
		{
			return this;
		}

		public IGSTActorEntry AsGSTActorEntry()
		{
			return this;
		}

		/// <summary>
		/// Slot n covers Data[4n..4n+3]; in a 28-byte actor entry, slot 6 is bytes 24–27. If Data
		/// is shorter, fewer than four bytes come back and BitConverter.ToUInt32 throws.
		/// </summary>
		private byte[] GetBytes(int valueOffset)
		{
			return Data.Skip(4 * valueOffset).Take(4).ToArray();
		}

		private void SetBytes<TValue>(TValue value, int valueOffset) where TValue : struct
		{
			// dynamic lets BitConverter.GetBytes pick its overload at run time from the value's
			// real type, which a generic TValue cannot do at compile time. Only the first four
			// bytes are copied into the slot.
			Buffer.BlockCopy(BitConverter.GetBytes((dynamic)value), 0, Data, 4 * valueOffset, 4);
		}

		private void SetBytes(byte[] bytes, int valueOffset)
		{
			Buffer.BlockCopy(bytes, 0, Data, 4 * valueOffset, 4);
		}
	}
}
