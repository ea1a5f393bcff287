using System;

namespace NorraVio
{
    /// <summary>
    /// Names the class that logs. The host writes its log lines through Program.WriteLog.
    /// </summary>
    class Logger
    {
        readonly Type _type;

        public Logger(Type type)
        {
            _type = type;
        }
    }
}
