using ProtoBuf;

namespace XL5Dash
{
    [ProtoContract]
    public class Xl5ActivationMessage
    {
        /// <summary>
        /// Tag 1 is on the wire; changing it breaks decoding.
        /// </summary>
        [ProtoMember(1)]
        public XL5Dashboard DashData { get; set; }
    }
}
