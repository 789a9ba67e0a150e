using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("InsulationResistanceOnlineMonitor")]
[assembly: AssemblyDescription("Insulation Resistance Online Monitor (IRO WPF)")]
[assembly: AssemblyCompany("Example Instruments")]
[assembly: AssemblyProduct("InsulationResistanceOnlineMonitor")]
[assembly: AssemblyCopyright("Copyright © Example Instruments 2026")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: ComVisible(false)]
