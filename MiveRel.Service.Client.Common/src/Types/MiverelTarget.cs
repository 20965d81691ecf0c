using Newtonsoft.Json;

using System;
using System.Collections.Generic;

namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Target with its device, sessions and interfaces. HasSessions is derived from Sessions and
    /// has no setter, so only Sessions needs to be supplied.
    /// </summary>
    [Serializable]
    public class MiverelTarget
    {
        /// <summary>
        /// Location where target is saved
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Unique Id of target
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// SCSI device ID through which the target is available to initiators
        /// </summary>
        public string Alias { get; set; }

        /// <summary>
        /// Holds ip of node, where target is placed
        /// </summary>
        [JsonProperty("NodeIp")]
        public string NodeIp { get; set; }

        /// <summary>
        /// Give info about device on target
        /// </summary>
        public MiverelDevice Device { get; set; }

        /// <summary>
        /// Get flag if any sessions are active
        /// </summary>
        public bool HasSessions => Sessions > 0;

        /// <summary>
        /// Active sessions
        /// </summary>
        public int Sessions { get; set; }

        /// <summary>
        /// Information about session and related ACL
        /// </summary>
        public List<SessionAndACL> SessionAndACLs { get; set; }

        /// <summary>
        /// Holds interfaces of any type
        /// </summary>
        public List<MiverelInterface> Interfaces { get; set; }

        /// <summary>
        /// Uses the same type, so a target can hold partners that have partners of their own.
        /// </summary>
        public List<MiverelTarget> Partners { get; set; }

        /// <summary>
        /// Shallow copy. Device, SessionAndACLs, Interfaces and Partners are shared with the
        /// original, so changing them through the clone changes both. Strings and numbers are
        /// independent.
        /// </summary>
        public MiverelTarget Clone()
        {
            return (MiverelTarget)MemberwiseClone();
        }
    }

    /// <summary>
    /// One session or ACL entry, told apart by Type.
    /// </summary>
    public class SessionAndACL
    {
        public string NodeId { get; set; } // Needs for getting target

        public SessionAndACLType Type { get; set; }
        /// <summary>
        /// Holds unique session ID
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Holds unique underlying device id of target, id being requested
        /// </summary>
        public string DiskId { get; set; }
        /// <summary>
        /// Initiator hostname holds initiator hostname or IP address if not defined
        /// </summary>
        public string Initiator { get; set; }

        /// <summary>
        /// These arrays start empty, so code can enumerate them when the payload omits them. An
        /// explicit JSON null still replaces them with null.
        /// </summary>
        public string[] Sources { get; set; } = new string[0];

        public string[] Destinations { get; set; } = new string[0];

        public string[] Targets { get; set; } = new string[0];

        /// <summary>
        /// Protocol - Protocol used in session definition "iSCSI" or "NVMe-oF"
        /// </summary>
        public SessionProtocol Protocol { get; set; }
        /// <summary>
        /// Status - Session status "Created" , "Logged-in" , "Ready" , "Waiting For NOP Response" , "In Full Feature Phase", "Free Services Stopping" , "Nothing Is Started", "Target Logout", "In Iscsi Reconect"
        /// </summary>
        public SessionStatus Status { get; set; }
        /// <summary>
        /// Active session can only be > 0 in case HasSessions == true
        /// </summary>
        public int ActiveSession { get; set; }
        /// <summary>
        /// Contains session on partner node
        /// </summary>
        public bool IsPartnerSession { get; set; }
    }
}
