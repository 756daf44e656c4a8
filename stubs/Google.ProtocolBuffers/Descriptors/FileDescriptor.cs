// Stand-in for Google.ProtocolBuffers (protobuf-csharp-port): parses the generated file's descriptor
// with the served Google.Protobuf package.
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf.Reflection;

namespace Google.ProtocolBuffers.Descriptors
{
    public sealed class FileDescriptor
    {
        public delegate ExtensionRegistry InternalDescriptorAssigner(FileDescriptor descriptor);

        private FileDescriptor(FileDescriptorProto proto)
        {
            MessageTypes = proto.MessageType.Select(message => new MessageDescriptor(message)).ToList();
        }

        public IList<MessageDescriptor> MessageTypes { get; private set; }

        public static FileDescriptor InternalBuildGeneratedFileFrom(byte[] descriptorData, FileDescriptor[] dependencies,
                                                                    InternalDescriptorAssigner descriptorAssigner)
        {
            // Unlike the library, which builds against the given dependencies, this ignores them
            // and the assigner's returned registry.
            var descriptor = new FileDescriptor(FileDescriptorProto.Parser.ParseFrom(descriptorData));
            descriptorAssigner(descriptor);
            return descriptor;
        }
    }
}
