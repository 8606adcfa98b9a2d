//
// Stand-in for the BeldaBexService Windows service and the DASH network adapter
// behind it, which can't be had. A console program that serves
// BeldaBexWCFCtrlInterface on the named pipe that TeldaRix calls and creates the
// three named events that TeldaRix waits on. It drives no device: it answers from
// how it was started, what is typed at its console and this machine's network
// interfaces. Run it from an administrator console (Global\ names need that):
//
//     BeldaBexService [InitRuntime code in hex] [firmware version]
//
using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;

using TeldaRix;

namespace BeldaBexService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class BeldaBexWCFCtrlService : BeldaBexWCFCtrlInterface
    {
        private const uint ERR_NOT_FOUND = 0x0000FFFF;

        private uint unInitErrCode;
        private string strFirmwareVersion;
        public byte ucDashStatus;
        public uint unPinCode;

        public BeldaBexWCFCtrlService(uint unInitErrCode, string strFirmwareVersion)
        {
            this.unInitErrCode = unInitErrCode;
            this.strFirmwareVersion = strFirmwareVersion;
        }

        //
        // The adapters are this machine's network interfaces that are up and not loopback
        //
        private static NetworkInterface[] GetAdapters()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                                   .Where(adapter => OperationalStatus.Up == adapter.OperationalStatus &&
                                                     NetworkInterfaceType.Loopback != adapter.NetworkInterfaceType)
                                   .ToArray();
        }

        private static uint GetConnectionName(Int32 nAdapter, ref StringBuilder ConnectionName)
        {
            NetworkInterface[] adapters = GetAdapters();
            if(0 > nAdapter || adapters.Length <= nAdapter)
            {
                return ERR_NOT_FOUND;
            }
            ConnectionName = new StringBuilder(adapters[nAdapter].Name);
            return 0;
        }

        private static uint Answer(string strCall, uint unErrCode)
        {
            Console.WriteLine(strCall + " -> " + unErrCode.ToString("X8"));
            return unErrCode;
        }

        public uint InitRuntime()
        {
            return Answer("InitRuntime", unInitErrCode);
        }

        public uint SvcUninRuntimeEnvironment()
        {
            return Answer("SvcUninRuntimeEnvironment", 0);
        }

        public uint SvcGetAdapterConnectionName(Int32 nAdapter, ref StringBuilder ConnectionName)
        {
            return Answer("SvcGetAdapterConnectionName(" + nAdapter + ")", GetConnectionName(nAdapter, ref ConnectionName));
        }

        public uint SvcGetDashAdapterConnectionName(ref StringBuilder ConnectionName)
        {
            return Answer("SvcGetDashAdapterConnectionName", GetConnectionName(0, ref ConnectionName));
        }

        public uint SvcGetNetAdapterCount(ref Byte nCount)
        {
            nCount = (Byte)GetAdapters().Length;
            return Answer("SvcGetNetAdapterCount: " + nCount, 0);
        }

        public uint SvcGetDashFWVersion(ref StringBuilder strFWVersion, Int32 nLength)
        {
            if(null == strFirmwareVersion)
            {
                return Answer("SvcGetDashFWVersion", ERR_NOT_FOUND);
            }
            strFWVersion = new StringBuilder(strFirmwareVersion);
            return Answer("SvcGetDashFWVersion: " + strFirmwareVersion, 0);
        }

        public uint SvcGetDashStatus(ref Byte dashStatus)
        {
            dashStatus = ucDashStatus;
            return Answer("SvcGetDashStatus: " + dashStatus, 0);
        }

        public uint SvcIsDashWorked()
        {
            return Answer("SvcIsDashWorked", (1 == ucDashStatus) ? 0 : ERR_NOT_FOUND);
        }

        public uint SvcSetReboot2GetBIOSCertification()
        {
            Console.WriteLine("Asked to reboot for BIOS certification: a stand-in does not reboot");
            return Answer("SvcSetReboot2GetBIOSCertification", 0);
        }

        public uint SvcGetDashPinCode(ref UInt32 strPinCode)
        {
            strPinCode = unPinCode;
            return Answer("SvcGetDashPinCode: " + strPinCode, 0);
        }
    }

    public static class Program
    {
        private const string USAGE = "refresh | bios | pin <number> | dash on | dash off | quit";

        //
        // Let TeldaRix, which runs without administrator rights, open and set the event
        //
        private static EventWaitHandle CreateGlobalEvent(string strName)
        {
            EventWaitHandleSecurity security = new EventWaitHandleSecurity();
            security.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                                 EventWaitHandleRights.FullControl, AccessControlType.Allow));
            bool blCreated;
            return new EventWaitHandle(false, EventResetMode.AutoReset, strName, out blCreated, security);
        }

        public static void Main(string[] args)
        {
            uint unInitErrCode = (0 < args.Length) ? uint.Parse(args[0], NumberStyles.HexNumber) : 0;
            BeldaBexWCFCtrlService service = new BeldaBexWCFCtrlService(unInitErrCode, (1 < args.Length) ? args[1] : null);

            EventWaitHandle uiChangedEvent  = CreateGlobalEvent(@"Global\TeldaRixCtrlEvent");
            EventWaitHandle biosEnableEvent = CreateGlobalEvent(@"Global\BeldaBexBiosEnableEvent");
            EventWaitHandle pinCodeEvent    = CreateGlobalEvent(@"Global\BeldaBexPinCodeEvent");

            ServiceHost host = new ServiceHost(service);
            host.AddServiceEndpoint(typeof(BeldaBexWCFCtrlInterface), new NetNamedPipeBinding(), "net.pipe://localhost/BeldaBexWCF/PipeReverse");
            host.Open();
            Console.WriteLine("BeldaBexService stand-in is serving: " + USAGE);

            string line;
            while(null != (line = Console.ReadLine()))
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                uint unPinCode;
                if(1 == words.Length && "refresh" == words[0])
                {
                    uiChangedEvent.Set();
                }
                else if(1 == words.Length && "bios" == words[0])
                {
                    biosEnableEvent.Set();
                }
                else if(2 == words.Length && "pin" == words[0] && uint.TryParse(words[1], out unPinCode))
                {
                    service.unPinCode = unPinCode;
                    pinCodeEvent.Set();
                }
                else if(2 == words.Length && "dash" == words[0] && ("on" == words[1] || "off" == words[1]))
                {
                    //
                    // The DASH state changed: tell TeldaRix to refresh its window
                    //
                    service.ucDashStatus = (Byte)(("on" == words[1]) ? 1 : 0);
                    uiChangedEvent.Set();
                }
                else if(1 == words.Length && "quit" == words[0])
                {
                    break;
                }
                else if(0 != words.Length)
                {
                    Console.WriteLine(USAGE);
                }
            }
            host.Close();
        }
    }
}
