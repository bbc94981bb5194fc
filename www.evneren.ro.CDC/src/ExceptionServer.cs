/*
 * Exception raised with a server CDC status, whose name appears in its message.
 */
using System;

namespace www.evneren.ro.CDC
{
    public class ExceptionServer : Exception
    {
        public ExceptionServer(eServerCDC Cause)
            : base(" Server problem  : " + Cause.ToString())
        { 
        }

    }
}
