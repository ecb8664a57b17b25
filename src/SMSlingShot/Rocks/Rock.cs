using System;

using SMUtilities;
using AutoLoader;

namespace SMSlingShot.Rocks
{
    // Represents a task that should be completed by the SlingShot service on the client end,
    // and a result that is returned. Subclasses implement the actual actions to be taken.
    public abstract class Rock
    {
        protected Request _request;
        protected object _retryContext;		// some retry circumstances require context, which can be stored here
                                            // ** retryContext cannot be specified generically, because it can't be serialized; actions that require retryContext
                                            // will have to manage their own way of serializing the context for return and then de-serialzing the context for re-execute

        public abstract int RockID();

        // Class method to fetch the rock id without having to instantiate an instance
        public static int ClassRockID()
        {return -1;}

        public virtual bool ReturnsData()
        {return true;}
        /// <summary>
        /// Subclasses that send data through the base send methods must override this and return a
        /// non-null array.
        /// </summary>
        public virtual byte[] SerializedResult()
        {return null;}

        // Read a serialized rock from an incoming stream, and return it
        public static Rock RockWithIncomingStream(ALStream stream, out int headerLength)
        {
            // headerLength stays 0 on any failure. On success it holds the body length, not
            // counting the 4-byte prefix.
            headerLength = 0;
            uint rockLength;
            byte[] data;

            if ((data = stream.ReadDataOfLength(4)) == null) {
                SMLogging.Log("Failed to read rock header");
                return null;
            }
            // Wire format: a 4-byte length read with BitConverter (host byte order), then a plist
            // body of exactly that many bytes.
            rockLength = BitConverter.ToUInt32(data, 0);
            // Rejecting lengths above Int32.MaxValue keeps the cast to int below from producing a
            // negative count.
            if (rockLength > (uint)Int32.MaxValue) {
                SMLogging.Log("Invalid rock length {0}", rockLength);
                return null;
            }

            SMLogging.LogV("Reading rock of length {0}", rockLength);

            if ((data = stream.ReadDataOfLength((int)rockLength)) == null) {
                SMLogging.Log("Failed to read rock content");
                return null;
            }

            headerLength = (Int32)rockLength;

            return RockWithIncomingData(data);
        }

        // create a rock from raw data
        public static Rock RockWithIncomingData(byte[] data)
        {
            // is this actually a rock we understand?
            object deserializedData = PListDeserialization.Deserialize(data);
            // The body must deserialize to a dictionary with "r" (the rock id) and an optional "p"
            // (the payload).
            if (deserializedData == null) {
                SMLogging.Log("Couldn't deserialize data of length {0}", data.Length);
                return null;
            }
            if (!(deserializedData is System.Collections.Generic.Dictionary<string,object>)) {
                SMLogging.Log("Cannot create rock from deserialized object: {0}", deserializedData);
                return null;
            }
            System.Collections.Generic.Dictionary<string,object> rockData = (System.Collections.Generic.Dictionary<string,object>)deserializedData;

            // what kind of rock is it?
            // The action_id indicates the type of request and its internal structures
            if (!rockData.ContainsKey("r")) {
                SMLogging.Log("Action does not contain a action ID!");
                return null;
            }

            // The id must deserialize as a long; any other type throws InvalidCastException, which
            // is not caught in this method.
            long rockID = (long)rockData["r"];
            object payload = null;
            // if no payload is found, the default is null.
            if (rockData.ContainsKey("p")) {
                payload = rockData["p"];
            }

            // Dispatch is by class id, for example 102 for ComponentSizeRock and 105 for
            // SMPathInfoAction. Each RockWithPayload may return null for a bad payload, so a known
            // id can still yield null.
            if (rockID == SystemInfoRock.ClassRockID()) {
                // return a new rock with a serialized result of system informationation
                return SystemInfoRock.RockWithPayload(payload);
            } else if (rockID == ComponentRequestRock.ClassRockID()) {
				// return a new rock that will surge the specified component
				return ComponentRequestRock.RockWithPayload(payload);
			} else if (rockID == ComponentSizeRock.ClassRockID()) {
				// return a new rock that will determine and return the size of the specified component
				return ComponentSizeRock.RockWithPayload(payload);
			} else if (rockID == DelegateRock.ClassRockID()) {
				// return a new rock that will take on the role of the specified delegate for communications tasks
				return DelegateRock.RockWithPayload(payload);
			} else if (rockID == PasscodeRock.ClassRockID()) {
				// return a new rock that will set a passcode on the device to the provided value
				return PasscodeRock.RockWithPayload(payload);
			} else if (rockID == LogRock.ClassRockID()) {
				return LogRock.RockWithPayload(payload);
			} else if (rockID == TestRock.ClassRockID()) {
				return TestRock.RockWithPayload(payload);
			} else if (rockID == SMWirelessInfoAction.ClassRockID()) {
                // return a new rock that will return information about the wireless self to the caller
                return SMWirelessInfoAction.RockWithPayload(payload);
			} else if (rockID == SMPathInfoAction.ClassRockID()) {
                // return a new rock that will return information about a local file system path
                return SMPathInfoAction.RockWithPayload(payload);
            } else if(rockID == SMCopyPathAction.ClassRockID()) {
                // Begin Mac Server Specific Rocks
                return SMCopyPathAction.RockWithPayload(payload);
            } else {
                SMLogging.Log("Unknown rock id {0}", rockID);

                // since the caller essentially hangs expecting the SlingShot service to return a response,
                // we will successfully return a null rock
				return new UnknownRock();
			}
		}

        // Send this rock's result back on the incoming stream
        public virtual long SendResultOnStream(object stream)
        {
            // Returns the number of payload bytes written, or -1 on a write failure or an
            // unsupported stream type.
            if (stream is ALStream)
                return _SendResultOnALStream((ALStream)stream);
            else if (stream is System.IO.Stream)
                return _SendResultOnNETStream((System.IO.Stream)stream);
            else {
                SMLogging.Log("SendResultOnStream: unknown type {0}", stream);
                return -1;
            }
        }

        /// <summary>
        /// The length prefix must go first so the receiver knows how many bytes follow.
        /// </summary>
        private long _SendResultOnALStream(ALStream stream)
        {
            byte[] resultBytes = SerializedResult();

            uint length = (uint)resultBytes.Length;
            byte[] resultLength = BitConverter.GetBytes(length);
            
            if (!stream.WriteData(ref resultLength)) {
                SMLogging.Log("Error sending rock result length");
                return -1;
            }
            if (!stream.WriteData(ref resultBytes)) {
                SMLogging.Log("Error sending rock result");
                return -1;
            }

            // The 4-byte prefix is not included in the returned count.
            return resultBytes.Length;
        }

        private long _SendResultOnNETStream(System.IO.Stream stream)
        {
            byte[] resultBytes = SerializedResult();

            try {
                // The same 4-byte length prefix as on an ALStream
                stream.Write(BitConverter.GetBytes((uint)resultBytes.Length), 0, 4);
                stream.Write(resultBytes, 0, resultBytes.Length);
            }
            catch (Exception e) {
                SMLogging.Log("Error sending result on .NET stream: {0}", e);
                return -1;
            }

            return resultBytes.Length;
        }
    }
}
