// Stand-in for Google.ProtocolBuffers (protobuf-csharp-port): the generated code names this namespace in a
// using alias; ClientUpdate.proto has no repeated field, so nothing in it is called.
namespace Google.ProtocolBuffers.Collections
{
    internal static class Lists
    {
    }
}
