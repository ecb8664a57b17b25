/*
 * Builds a range-coded byte stream with a small local encoder that mirrors the decoder's adaptive
 * bit model, then decodes it with the library's Decoder and a three-bit BitTreeDecoder. The first
 * pass encodes each symbol most-significant bit first for Decode, and the second pass encodes it
 * least-significant bit first for ReverseDecode. Both passes share one probability table, on the
 * encoding side as on the decoding side, so the results must come back in the order they were
 * written.
 */
using System.IO;
using SevenZip.Compression.RangeCoder;
using Xunit;

namespace Tests
{
	public class SevenZipTests
	{
		// A range encoder matching the decoder's bit model, to make input whose symbols are known.
		class Encoder
		{
			public MemoryStream Stream = new MemoryStream();
			ulong Low; uint Range = 0xFFFFFFFF; uint CacheSize = 1; byte Cache;

			public void Encode(ref uint prob, uint bit)
			{
				// Probabilities are out of 2048 and start at 1024, an even split. The bound
				// divides the range in proportion to the chance of a 0, and each coded bit moves
				// the probability a thirty-second of the way toward itself.
				uint bound = (Range >> 11) * prob;
				if (bit == 0) { Range = bound; prob += (2048 - prob) >> 5; }
				else { Low += bound; Range -= bound; prob -= prob >> 5; }
				// Keeps Range at or above 2^24 by shifting out one byte of Low per doubling by
				// 256.
				while (Range < (1u << 24)) { Range <<= 8; ShiftLow(); }
			}

			void ShiftLow()
			{
				// A byte is held in Cache while a carry into bit 32 of Low could still change it;
				// a run of 0xFF bytes is counted in CacheSize and written once the carry is known.
				if ((uint)Low < 0xFF000000 || (uint)(Low >> 32) == 1) {
					byte temp = Cache;
					do { Stream.WriteByte((byte)(temp + (Low >> 32))); temp = 0xFF; } while (--CacheSize != 0);
					Cache = (byte)(((uint)Low) >> 24);
				}
				CacheSize++;
				Low = ((uint)Low) << 8;
			}

			/// <summary>
			/// Five shifts push every pending byte of Low into the stream.
			/// </summary>
			public byte[] Finish() { for (int i = 0; i < 5; i++) ShiftLow(); return Stream.ToArray(); }
		}

		[Fact]
		public void BitTreeDecoderDecodesKnownSymbols()
		{
			uint[] symbols = { 5, 0, 7, 3, 3, 6, 1 };
			var enc = new Encoder();
			uint[] probs = new uint[8];
			for (int i = 0; i < 8; i++) probs[i] = 1024;
			foreach (uint symbol in symbols) {
				uint m = 1;
				for (int bitIndex = 2; bitIndex >= 0; bitIndex--) {
					uint bit = (symbol >> bitIndex) & 1;
					enc.Encode(ref probs[m], bit);
					// m walks the tree from node 1 to child 2m or 2m+1 per bit, so symbol 5
					// (binary 101) uses the probabilities at nodes 1, 3 and 6.
					m = (m << 1) | bit;
				}
			}
			// and the same symbols in reverse bit order
			foreach (uint symbol in symbols) {
				uint m = 1;
				// Here the low bit goes first, so symbol 6 (binary 110) codes bits 0, 1, 1 through
				// nodes 1, 2 and 5.
				for (int bitIndex = 0; bitIndex < 3; bitIndex++) {
					uint bit = (symbol >> bitIndex) & 1;
					enc.Encode(ref probs[m], bit);
					m = (m << 1) | bit;
				}
			}

			var decoder = new Decoder();
			decoder.Init(new MemoryStream(enc.Finish()));
			var tree = new BitTreeDecoder(3);
			tree.Init();
			foreach (uint symbol in symbols)
				Assert.Equal(symbol, tree.Decode(decoder));
			foreach (uint symbol in symbols)
				Assert.Equal(symbol, tree.ReverseDecode(decoder));
		}
	}
}
