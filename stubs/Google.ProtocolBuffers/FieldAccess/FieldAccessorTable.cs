// Stand-in for Google.ProtocolBuffers (protobuf-csharp-port): encodes and decodes the listed properties of
// a generated message by the field numbers and types of its descriptor, on Google.Protobuf's wire format.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Google.ProtocolBuffers.FieldAccess
{
    public sealed class FieldAccessorTable<TMessage, TBuilder>
        where TMessage : GeneratedMessage<TMessage, TBuilder>
        where TBuilder : GeneratedBuilder<TMessage, TBuilder>
    {
        private readonly List<Field> _fields = new List<Field>();

        public FieldAccessorTable(Descriptors.MessageDescriptor descriptor, string[] propertyNames)
        {
            for (var i = 0; i < propertyNames.Length; i++)
            {
                _fields.Add(new Field
                {
                    Proto = descriptor.Fields[i],
                    Property = typeof(TMessage).GetProperty(propertyNames[i]),
                    Setter = typeof(TBuilder).GetMethod("Set" + propertyNames[i])
                });
            }
        }

        internal byte[] ToByteArray(TMessage message)
        {
            var buffer = new MemoryStream();
            var output = new CodedOutputStream(buffer);
            foreach (var field in _fields)
            {
                var value = field.Property.GetValue(message);
                // Only String, Int32 and Bool fields are written and every listed field is
                // written, whereas protobuf-csharp-port encodes all field types and only fields
                // that are set.
                switch (field.Proto.Type)
                {
                    case FieldDescriptorProto.Types.Type.String:
                        output.WriteTag(field.Proto.Number, WireFormat.WireType.LengthDelimited);
                        output.WriteString((string)value);
                        break;
                    case FieldDescriptorProto.Types.Type.Int32:
                        output.WriteTag(field.Proto.Number, WireFormat.WireType.Varint);
                        output.WriteInt32((int)value);
                        break;
                    case FieldDescriptorProto.Types.Type.Bool:
                        output.WriteTag(field.Proto.Number, WireFormat.WireType.Varint);
                        output.WriteBool((bool)value);
                        break;
                }
            }
            output.Flush();
            return buffer.ToArray();
        }

        internal void MergeFrom(TBuilder builder, byte[] data)
        {
            var input = new CodedInputStream(data);
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                var field = _fields.Find(f => f.Proto.Number == WireFormat.GetTagFieldNumber(tag));
                if (field == null)
                {
                    // Unknown fields are dropped, whereas the library keeps them in the message's
                    // UnknownFields.
                    input.SkipLastField();
                    continue;
                }
                object value;
                switch (field.Proto.Type)
                {
                    case FieldDescriptorProto.Types.Type.String:
                        value = input.ReadString();
                        break;
                    case FieldDescriptorProto.Types.Type.Int32:
                        value = input.ReadInt32();
                        break;
                    case FieldDescriptorProto.Types.Type.Bool:
                        value = input.ReadBool();
                        break;
                    default:
                        input.SkipLastField();
                        continue;
                }
                field.Setter.Invoke(builder, new[] { value });
            }
        }

        private class Field
        {
            public FieldDescriptorProto Proto;
            public PropertyInfo Property;
            public MethodInfo Setter;
        }
    }
}
