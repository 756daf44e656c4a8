// Stand-in for Google.ProtocolBuffers (protobuf-csharp-port): a message type of a file descriptor.
using System.Collections.Generic;
using Google.Protobuf.Reflection;

namespace Google.ProtocolBuffers.Descriptors
{
    public sealed class MessageDescriptor
    {
        internal MessageDescriptor(DescriptorProto proto)
        {
            Fields = proto.Field;
        }

        internal IList<FieldDescriptorProto> Fields { get; private set; }
    }
}
