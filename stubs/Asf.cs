// Stand-in for the gateway protocol's types (the gateway can't be had here): the values a session
// application sends, as the transport takes them.
namespace Proxy.Mono.Transport.EvvorioNetClient.Asf
{
    public interface IAsfMediumHandlerIncoming
    {
    }

    public delegate void MediumHandlerIncomingEventHandler(IAsfMediumHandlerIncoming sender);

    public enum SysFyiMsgCaptionTextValues
    {
        FYI_SHOW_MESSAGE_WAITING_FOR_PERMISSION_TO_CONNECTCAPTION = 1,
        FYI_SHOW_MESSAGE_WAITING_FOR_PERMISSION_TO_CONNECTTEXT = 2
    }

    public enum ASF_ERROR_CODE : uint
    {
        ASF_E_ADMIN_CONSOLE_CONNECT = 0x80040001
    }

    public enum ASF_VERSION_TYPE
    {
        ASF_VERSION_TYPE_PROXY = 1
    }

    /// <summary>
    /// One option of the host application.
    /// </summary>
    public class APPOPTION
    {
    }

    public class ASF_FYI_APPOPTIONS
    {
        public ASF_FYI_APPOPTIONS(APPOPTION[] Options)
        {
            this.Options = Options;
        }

        public APPOPTION[] Options { get; private set; }

        public override string ToString()
        {
            return $"{Options.Length} option(s)";
        }
    }
}
