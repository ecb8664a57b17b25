using System;
using System.Collections.Generic;


using SMUtilities;
using SMProfiles;
using AutoLoader;

namespace SMSlingShot.Rocks
{
	// request the size of a specific component from the profiling system
	public class ComponentSizeRock : Rock
	{
		private int _componentID;
		private bool _cancel;
		
        /// <summary>
        /// The payload is a dictionary. "id" (a long) is checked first, and "cancel" is read only
        /// when "id" is absent. Any cast failure is logged and gives null.
        /// </summary>
        public static ComponentSizeRock RockWithPayload(object payload)
		{ 
            string retryContext = null;
            long componentID = -1;
            bool cancelled = false;

			try {
				Dictionary<string, object> data = (Dictionary<string, object>)payload;
				if (data.ContainsKey("id"))
					componentID = (long)data["id"];
                else if (data.ContainsKey("cancel"))
                    cancelled = (bool)data["cancel"];
                if (data.ContainsKey("retryContext"))
                    retryContext = (string)data["retryContext"];
                
                if(cancelled){
                    // This sets a global flag, so every later ComponentSizeRock reply becomes the
                    // size-0 abort result.
                    SystemProfiler.ProfilingIsCancelled = true;
                }
        
				// If "id" was absent, componentID stays -1. The long is narrowed to int here.
				return new ComponentSizeRock((int)componentID, retryContext, cancelled);
			} catch (Exception e) {
				SMLogging.Log("Failed to deserialize ComponentSize rock: {0}", e);
				return null;
			}
		}

		public ComponentSizeRock(int componentID, String retryContext, bool cancel)
		{
			_componentID = componentID;
            _retryContext = retryContext;
            _cancel = cancel;
		}

        // return the data to be sent back to the client as a serialized dictionary
        // The dictionary contains the component information in string format
        public override long SendResultOnStream(object stream)
        {
            String sourceUsername = null;
            Component comp = null;
            Dictionary<string, object> resultDict=null;
            byte[] resultBytes = null;

            // If we're cancelling the request, it means the client cancelled the profiling.

            if (SystemProfiler.ProfilingIsCancelled) {
                // send back a result that tells the sender the size is 0. This will cause the sender to abort
                resultDict = new Dictionary<string, object>{ 
                    {"result", 0}
                };

            } else {
                // find the componenent
                foreach (UserProfile user in SystemProfiler.GetCurrentProfile().Users) {
                    // User components are searched before system ones, and the first user that
                    // owns the id wins.
                    comp = user.ComponentWithID(_componentID);
                    if (comp != null) {
                        sourceUsername = user.Shortname;
                        break;
                    }
                }
                if (comp == null) {
                    // Couldn't fine a user component.  Check for a system component
                    comp = SystemProfiler.GetCurrentProfile().ComponentWithID(_componentID);
                }

                // No reply is written on this path; the caller sees only the -1 return.
                if (comp == null) {
                    SMLogging.Log("Can't find component with id {0}", _componentID);
                    return -1;
                }

                SMLogging.Log("Sizing component {0}", comp);

                // compute the size of this component
                // Because the component is communicating the number of bytes to be sent,
                // the size is expressed as an unsigned int
                ulong compSize = SystemProfiler.PopulateComponent(comp);

                SMLogging.Log("Component size: {0}", compSize);

                // turn this into data for sending to the client
                resultDict = new Dictionary<string, object>{ 
                    {"result", compSize}
                };
            }
            // Both outcomes serialize a dictionary with a single "result" key.
            resultBytes = PListSerialization.SerializeToBytes(resultDict, false);

            // Any stream that is not an ALStream must be a System.IO.Stream.
            if (stream is ALStream)
                return _SendResultOnALStream((ALStream)stream, resultBytes);
            else
                return _SendResultOnNETStream((System.IO.Stream)stream, resultBytes);
        }

        /// <summary>
        /// Frames the reply as a 4-byte length in host byte order followed by the plist bytes. The
        /// return value counts only the plist bytes.
        /// </summary>
        private long _SendResultOnALStream(ALStream stream, byte[] resultBytes)
        {
            // send the length of the data
            byte[] resultLength = BitConverter.GetBytes((uint)resultBytes.Length);
            if (!stream.WriteData(ref resultLength)) {
                SMLogging.Log("Failed to send component size result length");
                return -1;
            }

            // send the data
            if (!stream.WriteData(ref resultBytes)) {
                SMLogging.Log("Failed to send component size result");
                return -1;
            }

            return resultBytes.Length;
        }

        /// <summary>
        /// Writes the plist bytes with no length prefix.
        /// </summary>
        private long _SendResultOnNETStream(System.IO.Stream stream, byte[] resultBytes)
        {
            try {
                stream.Write(resultBytes, 0, resultBytes.Length);
            }
            catch (Exception e) {
                SMLogging.Log("Failed to send component size result: {0}", e);
                return -1;
            }

            return resultBytes.Length;
        }

		// This rock's result is the size of the component, but we don't know it yet;
        // Ask the surger to send it
		public static int ClassRockID()
		{return 102;}
		public override int RockID()
		{return ClassRockID();}

        /// <summary>
        /// A cancel request sends no reply data.
        /// </summary>
        public override bool ReturnsData()
        {return !_cancel;}
	}
}
