/*
 * Interfaces for the LZ match finder: a sliding window over an input stream that reads bytes and
 * match lengths, extended with setup by history and match sizes, match lookup into a distances
 * array, and skipping.
 */
using System;
using System.IO;

namespace SevenZip.Compression.LZ
{
    #region Definitions of match finding interface

    interface IInWindowStream
    {
      void SetStream(System.IO.Stream inStream);
      void Init();
      void ReleaseStream();
      Byte GetIndexByte(Int32 index);
      UInt32 GetMatchLen(Int32 index, UInt32 distance, UInt32 limit);
      UInt32 GetNumAvailableBytes();
    };

    interface IMatchFinder : IInWindowStream
    {
      void Create(UInt32 historySize, UInt32 keepAddBufferBefore,
                  UInt32 matchMaxLen, UInt32 keepAddBufferAfter);
      UInt32 GetMatches(uint[] distances);
      void Skip(UInt32 num);
    };

    #endregion
}
