using System;
using System.Collections.Generic;

namespace O365SyncService.Objects
{
    /// <summary>
    /// Bir çağrı ile ilgili 3CX'den alınan datadır
    /// </summary>

    public class CallData
    {
        public string? DestinationNumber { get; set; }
        public string? TransfererNumber { get; set; }

        /// <summary>
        /// transfer eden kişi skype1 adına bakarsa skype1 e
        /// </summary>
        public string? TransferedNumber { get; set; }
        public DateTime CallStartTime { get; set; }
        public string? CallerNumber { get; set; }
        public string? CallID { get; set; }
        /// <summary>
        /// Check if transfer is aborted
        /// </summary>
        public bool IsTransferHangup { get; set; } = false;
        /// <summary>
        /// Every flag starts false and CallType starts as Normal, so a new instance has none of
        /// these states set.
        /// </summary>
        public bool AttendedTransferBusy { get; set; } = false;
        public bool IsSafeBlindTransfer { get; set; } = false;
        public bool IsConnected { get; set; } = false;
        public bool isTransferred { get; set; } = false;
        public bool isMobile { get; set; } = false;

        public bool isMobileRingAll { get; set; } = false;
        public bool isMakeCall { get; set; } = false;
        public bool isTransferredFromWebClient { get; set; } = false;
        /// <summary>
        /// Both ring-all collections start empty rather than null, so callers can add to them
        /// without a null check.
        /// </summary>
        public List<string> RingAllExtensions { get; set; } = new List<string>();
        public Dictionary<string,bool> RingAllMobileFlags = new Dictionary<string, bool>();
        public bool isInboundAttendedTransfer { get; set; } = false;
        public bool isOutboundAttendedTransfer { get; set; } = false;
        public bool isInternalAttendedTransfer { get; set; } = false;
        public bool VoiceMail { get; set; } = false;

        public bool InternalCallConnected { get; set; } = false;

        public CallType CallType { get; set; } = CallType.Normal;

        public bool LostRace { get; set; } = false; //Yarışı kaybetti Ring All

        /// <summary>
        /// Turns it into a string because I'm too lazy to write down all the variables one by one.
        /// </summary>
        public override string ToString()
        {
            // Null string properties print as empty text and flags print as True or False. Only
            // some fields appear, so VoiceMail, LostRace and the ring-all data are never shown.
            return "Call id " + CallID + "Destination Number : " + DestinationNumber + " TransfererNumber " + TransfererNumber + " Transfered Number " + TransferedNumber + " Caller Number  " + CallerNumber + " isConnected " + IsConnected.ToString() + " CallType " + CallType.ToString() + " is Mobile " +isMobile.ToString() + " isinboundTransfer " + isInboundAttendedTransfer.ToString() + " isTransferred " + isTransferred.ToString() + " isInternalAttendedTransfered " + isInternalAttendedTransfer.ToString();
        }
    }
}
