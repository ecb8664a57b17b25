using System;

namespace SevenZip
{
    #region Interfaces

    /// <summary>
    /// Progress callback used while data is being coded.
    /// </summary>
    public interface ICodeProgress
    {
        /// <summary>
        /// Callback progress.
        /// </summary>
        /// <param name="inSize">
        /// Processed input size. -1 means unknown value.
        /// </param>
        /// <param name="outSize">
        /// Processed output size. -1 means unknown value.
        /// </param>
        void SetProgress(Int64 inSize, Int64 outSize);
    };

    /// <summary>
    /// Single-shot stream transform; the sizes may be -1 when unknown.
    /// </summary>
    public interface ICoder
    {
        /// <summary>
        /// Codes streams.
        /// </summary>
        /// <param name="inStream">
        /// input Stream.
        /// </param>
        /// <param name="outStream">
        /// output Stream.
        /// </param>
        /// <param name="inSize">
        /// input Size. -1 if unknown.
        /// </param>
        /// <param name="outSize">
        /// output Size. -1 if unknown.
        /// </param>
        /// <param name="progress">
        /// callback progress reference.
        /// </param>
        void Code(System.IO.Stream inStream, System.IO.Stream outStream,
            Int64 inSize, Int64 outSize, ICodeProgress progress);
    };

    /// <summary>
	/// Provides the fields that represent properties idenitifiers for compressing.
    /// </summary>
    public enum CoderPropID
    {
        /// <summary>
        /// The numeric values are part of the LZMA SDK's property ID scheme; changing them breaks
        /// interop with that scheme.
        /// </summary>
        DictionarySize = 0x400,
        UsedMemorySize = 0x401,
        Order = 0x402,
        PosStateBits = 0x440,
        LitContextBits = 0x441,
        LitPosBits = 0x442,
        NumFastBytes = 0x450,
        MatchFinder = 0x451,
        NumPasses = 0x460,
        Algorithm = 0x470,
        MultiThread = 0x480,
        EndMarker = 0x490
    };

    /// <summary>
    /// Provides setting coder properties.
    /// </summary>
    public interface ISetCoderProperties
    {
        void SetCoderProperties(CoderPropID[] propIDs, object[] properties);
    };

    /// <summary>
    /// Provides setting decoder properties.
    /// </summary>
    public interface ISetDecoderProperties
    {
        void SetDecoderProperties(byte[] properties);
    }

    /// <summary>
    /// Provides writing coder properties.
    /// </summary>
    public interface IWriteCoderProperties
    {
        void WriteCoderProperties(System.IO.Stream outStream);
    }

    #endregion
}
