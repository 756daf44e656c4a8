// Stand-in for Google.ProtocolBuffers (protobuf-csharp-port): the generated code's file descriptor
// assigner returns this registry; ClientUpdate.proto declares no extensions.
namespace Google.ProtocolBuffers
{
    public sealed class ExtensionRegistry
    {
    }
}
