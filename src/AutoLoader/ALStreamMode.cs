using SMUtilities;
using AutoLoader;

namespace AutoLoader {
	/// <summary>
	/// Whether payload travels on the stream itself or through a library.
	/// </summary>
	public enum ALStreamMode {
		ALStreamModeIndirect		= 0, // A library will send the data
		ALStreamModeDirect			= 1  // The data is sent via the stream
	}
}
