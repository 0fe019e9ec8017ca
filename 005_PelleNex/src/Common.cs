/*
 * Numbers the client environment types and the login methods; aliases give existing values second
 * names without adding codes.
 */
using Newtonsoft.Json;

namespace PelleNex
{
    public enum EnvOSType
    {
        winclient = 0,
        winsvragent = 1,
        mac = 2,
        Windows = winclient
    }

    /// <summary>
    /// unknow is 0 through send_2fa_code at 7; each alias below shares one of these values.
    /// </summary>
    public enum LoginMethod
    {
        unknow,ticket,token,native,web,second_step,second_step_finish,send_2fa_code,

        // The names the ClientShell code uses.
        CYNOTIA_LOGIN_NATIVE = native,
        CYNOTIA_LOGIN_SSO = web,
        CYNOTIA_LOGIN_SECOND_AUTH = second_step,
        CYNOTIA_LOGIN_AS_EMAIL_VERIFICATION = send_2fa_code,
        Native = native,
        Web = web,
        Native2FA = second_step,
    }
}
