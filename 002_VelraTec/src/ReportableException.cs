using System;

namespace EltaRen
{
    /// <summary>
    /// An error that is reported to the user by its numeric code, which is also its message.
    /// </summary>
    public class ReportableException : Exception
    {
        ReportableException(int code) : base(code.ToString())
        {
            HResult = code;
        }

        public static ReportableException FromInt(int code)
        {
            return new ReportableException(code);
        }
    }
}
