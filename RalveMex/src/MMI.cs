/*
 * Offers the same command methods as LighterDll's Machine_Interface, but none of them reaches a
 * device. Each one raises Reply synchronously on the caller's thread with success, Comand.Abort as
 * the sender and the message "ready", then returns an empty string. Connect and PrintCard sleep
 * first, for 2 s and 3 s.
 */
using LighterDll;
using System.Threading;

namespace RalveMex
{
    public class MMI
    {
        /// <summary>
        /// Only Connect assigns this field, so once it is true it stays true.
        /// </summary>
        bool bConnected;
        LighterDll.Machine_Interface.ReplyEventHandler _Reply;

        /// <summary>
        /// Both arguments are ignored.
        /// </summary>
        public MMI(bool EventBased, string MachineIp)
        {
        }
        public enum Comand
        {
            Connect = 0,
            Report = 1, 
            Status = 2,
            Configure = 3,
            Print = 4,
            Abort = 5,
            Chip = 6,
            StopExec = 7,
            Eject = 8,
            Process = 9,
            Display = 10
        }
        public enum Chip_Protocol
        {
            T0 = 0,
            T1 = 1,
            RFID = 2	
        }
        
        
        /// <summary>
        /// Handlers are kept in _Reply, and every command method invokes them directly.
        /// </summary>
        public event LighterDll.Machine_Interface.ReplyEventHandler Reply
        {
            add
            {
                _Reply += value;
            }
            remove
            {
                _Reply -= value;
            }
        }

        public bool Connected
        {
            get
            {
                return bConnected;
            }
        }
        /// <summary>
        /// The reply fires before this method returns. A caller that clears its reply state before
        /// sending the command, as MIVOVIAInterface does, sees the reply on its first poll.
        /// </summary>
        public string Abort()
        {
            if (_Reply != null)
            {
                _Reply(true,
                    LighterDll.Machine_Interface.Comand.Abort,
                    "ready");
            }
            return "";
        }
        public string ChipEncode(string PDU, 
            LighterDll.Machine_Interface.Chip_Protocol Protocol)
        {
            if (_Reply != null)
            {
                _Reply(true,
                    LighterDll.Machine_Interface.Comand.Abort,
                    "ready");
            }
            return "";
        }
        /// <summary>
        /// Waits 2 s before marking the connection open and reporting it.
        /// </summary>
        public string Connect()
        {
            Thread.Sleep(2000);
            bConnected = true;
            if (_Reply != null)
            {
                _Reply(bConnected,
                    LighterDll.Machine_Interface.Comand.Abort,
                    "ready");
            }
            return "";
        }
        /// <summary>
        /// Does nothing, so Connected stays true after this call.
        /// </summary>
        public void Disconnect()
        {
        }
        public string Eject()
        {
            if (_Reply != null)
            {
                _Reply(true,
                    LighterDll.Machine_Interface.Comand.Abort,
                    "ready");
            }
            return "";
        }
        public string GetStatus()
        {
            if (_Reply != null)
            {
                _Reply(true,
                    LighterDll.Machine_Interface.Comand.Abort,
                    "ready");
            }
            return "";
        }
        public string LoadConfiguration(LighterDll.Machine_Configuration Config)
        {
            if (_Reply != null)
            {
                _Reply(true,
                    LighterDll.Machine_Interface.Comand.Abort,
                    "ready");
            }
            return "";
        }
        public string LoadFile(string Job_Name, params string[] FileName)
        {
            if (_Reply != null)
            {
                _Reply(true,
                    LighterDll.Machine_Interface.Comand.Abort,
                    "ready");
            }
            return "";
        }
        /// <summary>
        /// Waits 3 s before reporting that the print succeeded.
        /// </summary>
        public string PrintCard(string Job)
        {
            Thread.Sleep(3000);
            if (_Reply != null)
            {
                _Reply(true,
                    LighterDll.Machine_Interface.Comand.Abort,
                    "ready");
            }
            return "";
        }
        public string RunExtProcess(string ProcName, string WorkingDir)
        {
            if (_Reply != null)
            {
                _Reply(true,
                    LighterDll.Machine_Interface.Comand.Abort,
                    "ready");
            }
            return "";
        }

    }
}
