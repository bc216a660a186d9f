/*
 * Reassembles a buffer of known total length from pieces that may arrive out of order, overlap or
 * leave gaps. Both queries first sort the pieces by offset. They then walk the pieces with a
 * cursor i that marks how far the buffer is covered, starting from 0.
 */
using System;
using System.Collections.Generic;

namespace LanteVio.Protocols.RFC3720
{
	public class BufferManager
	{
		List<BufferPart> _Parts;
		uint _Length;
		public BufferManager(uint length)
		{
			_Length = length;
			_Parts = new List<BufferPart>();
		}
		public uint Length { get { return _Length; } }
		/// <summary>
		/// Pieces whose array is null, or whose array length differs from length, are ignored
		/// without error.
		/// </summary>
		public void AddBuffer(byte[] buffer, uint offset, uint length)
		{
			if (buffer != null && buffer.Length == length) _Parts.Add(new BufferPart(buffer, offset, length));
		}
		void SortBuffer()
		{
			_Parts.Sort(delegate(BufferPart b1, BufferPart b2) { return b1.Offset.CompareTo(b2.Offset); });
		}
		public List<BufferPart> GetMissingParts()
		{
			SortBuffer();
			List<BufferPart> missingParts = new List<BufferPart>();
			// Example: Length 10 with pieces at 0 (4 bytes) and at 6 (4 bytes) yields one missing
			// part at 4 of length 2; with no pieces, the whole range from 0 to 10 is missing.
			uint i = 0;
			foreach (BufferPart bufferPart in _Parts) {
				if (i < bufferPart.Offset) {
					missingParts.Add(new BufferPart(null, i, bufferPart.Offset - i));
				}
				// Overlapping or contained pieces only move the cursor forward, never back.
				if (i < bufferPart.Offset + bufferPart.Length) i = bufferPart.Offset + bufferPart.Length;
				if (i >= _Length) return missingParts;
			}
			missingParts.Add(new BufferPart(null, i, _Length - i));
			return missingParts;
		}
		public byte[] GetFullBuffer()
		{
			SortBuffer();
			byte[] buffer = new byte[_Length];
			uint i = 0;
			foreach (BufferPart bufferPart in _Parts) {
				// Any gap makes the whole result null, as does running out of pieces before Length
				// is reached.
				if (i < bufferPart.Offset) return null;
				if (i < bufferPart.Offset + bufferPart.Length) {
					// Copies only the bytes past the cursor: with the cursor at 4, a piece at
					// offset 2 of length 6 copies its source bytes 2..5 into 4..7. The copy is
					// also capped at Length.
					Buffer.BlockCopy(bufferPart.Buffer, (int) (i - bufferPart.Offset), buffer, (int) i, (int) Math.Min(bufferPart.Length - (i - bufferPart.Offset), _Length - i));
					i = bufferPart.Offset + bufferPart.Length;
				}
				if (i >= _Length) return buffer;
			}
			return null;
		}
	}
	public class BufferPart
	{
		byte[] _Buffer;
		uint _Offset;
		uint _Length;
		public BufferPart(byte[] buffer, uint offset, uint length)
		{
			_Buffer = buffer;
			_Offset = offset;
			_Length = length;
		}
		public byte[] Buffer { get { return _Buffer; } }
		public uint Offset { get { return _Offset; } }
		public uint Length { get { return _Length; } }
	}
}
