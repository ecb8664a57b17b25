/*
 * Answers a wireless-info request with a fixed property-list reply: an empty supported-channels
 * array and a manual SWAP mechanism. It takes no payload and always returns data, so the server
 * sends its serialized result back on the stream.
 */
using System;
using System.Collections.Generic;
using SMUtilities;
using AutoLoader;
namespace SMSlingShot.Rocks
{
    public class SMWirelessInfoAction : Rock  
    {
    	#region Private members
    	
		private const string SMWirelessInfoSupportedChannelsKey 	= "SupportedChannels";  
		private const string SMWirelessInfoSupportedSWAPMechanismKey 	= "SWAPMechanism";
    	
    	private enum SMWirelessSWAPProcess
		{
			kSMWirelessSWAPPRocessUnknown = 0,
			kSMWirelessSWAPPRocessNotSupported = 1,
			kSMWirelessSWAPPRocessSupportedAutomatic = 2,
			kSMWirelessSWAPPRocessSupportedManual = 3
		};
    	#endregion
    	
    	#region Constructors

        /// <summary>
        /// new hides the base class's static member; 28 is the ID this Rock type also reports
        /// through RockID.
        /// </summary>
        public static new short    ClassRockID()
        {   return 28;  }

        public override int RockID ()
        {   return ClassRockID();   }
		
		/// <summary>
		/// The payload is ignored; every request yields an identical action.
		/// </summary>
		public static new SMWirelessInfoAction    RockWithPayload(object payload)
        {
            return new SMWirelessInfoAction();
        }
    	#endregion
		
		#region Data Marshalling
		public override byte[] SerializedResult()
        {			
			Dictionary<string, object> dict = new Dictionary<string, object>();
			
			dict.Add(SMWirelessInfoSupportedChannelsKey, new int[] {});
			SMWirelessSWAPProcess process = SMWirelessSWAPProcess.kSMWirelessSWAPPRocessSupportedManual;
			// Stored as its integer value, 3.
			dict.Add(SMWirelessInfoSupportedSWAPMechanismKey, (int)process);
			
            return PListSerialization.SerializeToBytes (dict, false);            
        }

        public override Boolean ReturnsData()
        {   
        	return true; 
        }
        
    	#endregion
    }
}
