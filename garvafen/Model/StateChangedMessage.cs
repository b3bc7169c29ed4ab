/*
 * Immutable message payloads, each carrying an on/off state. ModerationStrictOpenMessage also
 * carries a stream ID. Each payload is its own sealed type so a messenger can route it by type.
 */
namespace garvafen.Model
{
    class StateChangedMessage
    {
        //////////////////////////////////////////////////////////////////
        public sealed class APPVCStateChangedMessage
        {
            public bool IsOn { get; }
            public APPVCStateChangedMessage(bool isOn) => IsOn = isOn;
        }
        //////////////////////////////////////////////////////////////////
        public sealed class SettingPageOpenMessage
        {
            public bool Open { get; }
            public SettingPageOpenMessage(bool IsOpen) => Open = IsOpen;
        }
        //////////////////////////////////////////////////////////////////
        public sealed class ModerationStrictOpenMessage
        {
            public string STREAM_ID { get; }
            public bool Open { get; }
            public ModerationStrictOpenMessage(string SID, bool IsOpen)
            {
                // SID is stored as given, with no null or empty check.
                this.STREAM_ID = SID;
                this.Open = IsOpen;
            }
        }
    }
}
