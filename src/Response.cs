using ProtoBuf;

namespace XL5Dash
{
    // The device's reply to a Request; ErrorCode 1 means the device reports an error
    [ProtoContract]
    public class Response
    {
        [ProtoMember(1)]
        public int ErrorCode { get; set; }

        [ProtoMember(2)]
        public string ErrorString { get; set; }

        [ProtoMember(3)]
        public byte[] ProtoBuffer { get; set; }
    }
}
