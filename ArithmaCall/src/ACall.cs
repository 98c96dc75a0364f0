/*
 * Wraps two native arithma.dll exports that take three input strings and fill caller-supplied text
 * buffers, returning a char status where 1 means success. AC_CalcME turns any failure into empty
 * outputs, while AC_Calc5 raises failures as exceptions.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ArithmaCall
{
    public class ACall
    {
        /// <summary>
        /// SetLastError keeps the native error code readable afterwards through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("arithma.dll", EntryPoint="CalcME", SetLastError = true)]
        public static extern char CalcME ( string p, string q, string pubex, StringBuilder mod, StringBuilder priex );

        [DllImport("arithma.dll", EntryPoint = "Calc5", SetLastError = true)]
        public static extern char Calc5 ( string p, string q, string pubex, StringBuilder dp, StringBuilder dq, StringBuilder qinv );



        public static void AC_CalcME( string p, string q, string pubex, out string smod, out string spriex)
        {
            smod = "";
            spriex = "";

            // The native call writes into these buffers, each allocated with capacity 1000.
            StringBuilder mod = new StringBuilder(1000);
            StringBuilder priex = new StringBuilder(1000);

            // Any exception here, such as a missing DLL or entry point, is swallowed, so callers
            // see only empty strings.
            try
            {
                // Now Make Call
                char rv = CalcME(p, q, pubex, mod, priex);
                // Outputs stay empty unless the status is 1.
                if (rv == 1)
                {
                    smod = mod.ToString();
                    spriex = priex.ToString();
                }
            }
            catch
            {
                // arithma.dll not present.
            }
        }
        public static void AC_Calc5(string p, string q, string pubex, out string sdp, out string sdq, out string sqinv )
        {
            sdp = "";
            sdq = "";
            sqinv = "";

            StringBuilder dp = new StringBuilder(1000);
            StringBuilder dq = new StringBuilder(1000);
            StringBuilder qinv = new StringBuilder(1000);

            try
            {
                // Now Make Call
                char rv = Calc5(p, q, pubex, dp, dq, qinv);
                // A status other than 1 becomes an exception whose message is the status as an
                // integer, for example "0".
                if ( rv != 1)
                    throw new Exception("" + (int)rv);
 
                sdp = dp.ToString();
                sdq = dq.ToString();
                sqinv = qinv.ToString();
                return ;
            }
            catch ( Exception ex)
            {
                throw ex;
            }
        }
    }
}
