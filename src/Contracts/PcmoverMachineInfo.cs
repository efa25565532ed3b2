/*
 * Machine details returned by GetMachineInfo: a Windows version plus a DateTime.
 */
using System;

namespace Elretra.Pcmover.LoadContracts
{
    public class PcmoverMachineInfo
    {
        public Version WindowsVersion { get; set; }
        public DateTime Age { get; set; }
    }
}
