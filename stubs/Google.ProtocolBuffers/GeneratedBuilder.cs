// Stand-in for Google.ProtocolBuffers (protobuf-csharp-port): base of the generated messages' builders.
namespace Google.ProtocolBuffers
{
    public abstract class GeneratedBuilder<TMessage, TBuilder>
        where TMessage : GeneratedMessage<TMessage, TBuilder>
        where TBuilder : GeneratedBuilder<TMessage, TBuilder>
    {
        protected abstract TMessage MessageBeingBuilt { get; }

        public TMessage Build()
        {
            // Skips the required-field check with which protobuf-csharp-port's Build throws
            // UninitializedMessageException.
            return MessageBeingBuilt;
        }

        public TBuilder MergeFrom(byte[] data)
        {
            MessageBeingBuilt.InternalFieldAccessors.MergeFrom((TBuilder)this, data);
            return (TBuilder)this;
        }
    }
}
