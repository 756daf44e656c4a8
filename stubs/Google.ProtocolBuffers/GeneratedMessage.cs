// Stand-in for Google.ProtocolBuffers (protobuf-csharp-port): base of the generated messages.
namespace Google.ProtocolBuffers
{
    public abstract class GeneratedMessage<TMessage, TBuilder>
        where TMessage : GeneratedMessage<TMessage, TBuilder>
        where TBuilder : GeneratedBuilder<TMessage, TBuilder>
    {
        protected internal abstract FieldAccess.FieldAccessorTable<TMessage, TBuilder> InternalFieldAccessors { get; }

        public byte[] ToByteArray()
        {
            return InternalFieldAccessors.ToByteArray((TMessage)this);
        }
    }
}
