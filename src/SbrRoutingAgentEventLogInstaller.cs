/*
 * Registers the agent's event source in the Application log and creates the diagnostics registry
 * key with General set to 0, so logging starts switched off.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Configuration.Install;
using Microsoft.Win32;

namespace Microsoft.Exchange.SBR
{
    [RunInstaller(true)]
    public class SbrRoutingAgentEventLogInstaller : Installer
    {
        private EventLogInstaller SbrEventLogInstaller;

        public SbrRoutingAgentEventLogInstaller()
        {
            SbrEventLogInstaller = new EventLogInstaller();
            SbrEventLogInstaller.Source = "Microsoft.Exchange.SBR";
            SbrEventLogInstaller.Log = "Application";
            Installers.Add(SbrEventLogInstaller);

            // Runs in the constructor, so General is reset to 0 each time this installer is
            // instantiated.
            RegistryKey k = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Services\MSExchangeSbrAgent\Diagnostics");
            k.SetValue("General", 0);
            k.Close();
        }
    } 
}
