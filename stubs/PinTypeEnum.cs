// Stand-in for the host's AppService.Core.Models.EPCS.PinTypeEnum: the ways a provider can prove
// identity when signing. Only OTP and USB have a signing device in this library.
namespace AppService.Core.Models.EPCS
{
    public enum PinTypeEnum
    {
        EPCS_None,
        EPCS_SMS_2FA_Authentication,
        EPCS_EPass2003_Token,
        EPCS_Identive_SCR3310_Authentication,
        OTP,
        USB
    }
}
