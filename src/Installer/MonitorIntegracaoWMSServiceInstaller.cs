/*
 * Registers or removes the program as a Windows service. The static Install and Uninstall methods
 * run an AssemblyInstaller over the program's own assembly, which picks up the two
 * RunInstaller-marked classes here: one names the service and sets automatic start, and the other
 * sets the account the service runs under. Installing calls Install and then Commit on a shared
 * state dictionary. If either step throws, a Rollback is attempted and the original exception is
 * rethrown.
 */
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Reflection;
using System.ComponentModel;
using System.ServiceProcess;

namespace GalraRo.MonitorIntegracaoWMS.Installer
{
    #region project installer
    [RunInstaller(true)]
    public sealed class MonitorIntegracaoWMSServiceInstaller : ServiceInstaller
    {
        public MonitorIntegracaoWMSServiceInstaller()
        {
            // The version is part of the service name, so each application version is registered
            // as a separate service, and uninstalling only matches the service of the version
            // being run.
            Description = "MonitorIntegracaoWMS - " + GalraRo.MonitorIntegracaoWMS.Main.VersaoAplicacao;
            DisplayName = "MonitorIntegracaoWMS - " + GalraRo.MonitorIntegracaoWMS.Main.VersaoAplicacao;
            ServiceName = "MonitorIntegracaoWMS - " + GalraRo.MonitorIntegracaoWMS.Main.VersaoAplicacao;
            StartType = ServiceStartMode.Automatic;
        }

        public static void Install(string[] args)
        {
            Install(false, args);
        }

        public static void Uninstall(string[] args)
        {
            Install(true, args);
        }

        static void Install(Boolean undo, string[] args)
        {
            Log.Information(undo ? "Uninstalling..." : "Installing...");
            using (AssemblyInstaller inst = new AssemblyInstaller(typeof(Program).Assembly, args))
            {
                IDictionary state = new Hashtable();
                inst.UseNewContext = true;
                try
                {
                    if (undo)
                        inst.Uninstall(state);
                    else
                    {
                        inst.Install(state);
                        inst.Commit(state);
                    }
                }
                catch
                {
                    try
                    {
                        // Rollback errors are swallowed so that the rethrow below reports the
                        // original failure.
                        inst.Rollback(state);
                    }
                    catch { }
                    throw;
                }
            }
        }
    }
    #endregion

    #region service process installer
    [RunInstaller(true)]
    public sealed class MonitorIntegracaoWMSServiceInstallerProcess : ServiceProcessInstaller
    {

        public MonitorIntegracaoWMSServiceInstallerProcess()
        {

            Account = ServiceAccount.NetworkService;
        }

    }
    #endregion
}
