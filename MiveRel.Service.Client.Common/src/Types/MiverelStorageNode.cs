using System;
using System.Collections.Generic;

namespace MiveRel.Service.Client.Common.Types
{
    /// <summary>
    /// Connection details for one node, including local credentials. Because the class is
    /// Serializable, the password is part of every serialized copy.
    /// </summary>
    [Serializable]
    public class MiverelStorageNode
    {
        /// <summary>
        /// Holds Ip of node.
        /// </summary>
        public string Ip { get; set; }

        /// <summary>
        /// Node unique Id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Destination port
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Local login
        /// </summary>
        public string Login { get; set; }

        /// <summary>
        /// Local password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Declared as IEnumerable and null unless assigned.
        /// </summary>
        public IEnumerable<MiverelInterface> SyncInterfaces { get; set; }
    }
}
