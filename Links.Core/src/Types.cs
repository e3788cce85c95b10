/*
 * Kinds of linked objects and the states a link can be classified in.
 */
using System.Xml.Serialization;

namespace Links.Core
{
    public enum LinkKind
    {
        Surface,
        Alignment,
        Profile
    }

    public enum LinkState
    {
        Unknown,
        UpToDate,
        Changed,
        Removed,
        SourceMissing
    }
}
