using Newtonsoft.Json;

namespace PelleNex
{
    /// <summary>
    /// Stored values are fixed. XClientString relies on mac and winsvragent.
    /// </summary>
    public enum EnvOSType
    {
        winclient = 0,
        winsvragent = 1,
        mac = 2
    }

    public enum LoginMethod
    {
        unknow,ticket,token,native,web,second_step,second_step_finish,send_2fa_code
    }
}
