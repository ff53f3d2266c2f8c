/*
 * Runs when the assembly is installed or removed by an installer tool. It registers the assembly
 * for COM with its code base and then calls PositiveIDClient's Install; on removal it calls
 * Uninstall first and unregisters afterwards.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.InteropServices;

namespace LorriLin.PositiveID
{
    [RunInstaller(true)]
    [ComVisible(false)]
    public class ComInstaller : Installer
    {
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            RegistrationServices regService = new RegistrationServices();
            // A false result stops the install with an InstallException before the client step
            // runs.
            if (!regService.RegisterAssembly(GetType().Assembly, AssemblyRegistrationFlags.SetCodeBase))
            {
                throw new InstallException("Failed To Register for COM");
            }
            using (PositiveIDClient pidClient = new PositiveIDClient())
            {
                pidClient.Install();
            }
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
            // The client is uninstalled while the assembly is still registered for COM.
            using (PositiveIDClient pidClient = new PositiveIDClient())
            {
                pidClient.Uninstall();
            }
            RegistrationServices regService = new RegistrationServices();
            if (!regService.UnregisterAssembly(GetType().Assembly))
            {
                throw new InstallException("Failed To Unregister for COM");
            }
        }
    }
}
