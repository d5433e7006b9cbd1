using ProtoBuf;

namespace XL5Dash
{
    // A request to the device; ProtoBuffer carries the serialized message that the id names
    [ProtoContract]
    public class Request
    {
        private Request()
        {
        }

        public Request(RequestIds requestId)
        {
            RequestId = requestId;
        }

        [ProtoMember(1)]
        public RequestIds RequestId { get; set; }

        [ProtoMember(2)]
        public byte[] ProtoBuffer { get; set; }
    }
}
