/*
 * Tells storage nodes from witness nodes; Unknown is both the attribute-declared default and value
 * 0.
 */
using System.ComponentModel;

namespace MiveRel.Service.Client.Common.Types
{
    [DefaultValue(MiverelNodeType.Unknown)]
    [System.Serializable]
    public enum MiverelNodeType
    {
        Unknown,
        MiveRelStorage,
        MiveRelWitness
    }
}
