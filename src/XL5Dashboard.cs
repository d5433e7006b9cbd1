using ProtoBuf;

namespace XL5Dash
{
    [ProtoContract]
    public class XL5Dashboard
    {
        // What the device is asked to do; the default only reads the dashboard
        public enum ActionCode
        {
            GetDashboard,
            ManualSync,
            SetSerialNum,
            FactoryReset,
            FactoryEnable,
            DiagnosticSync,
            ResetDevice
        }

        [ProtoMember(1)]
        public ActionCode ACode { get; set; }

        [ProtoMember(2)]
        public string SerialNum { get; set; }

        [ProtoMember(3)]
        public string SuccessOrFailureCode { get; set; }

        [ProtoMember(4)]
        public string SuccessOrFailureMessage { get; set; }
    }
}
