/*
 * Entry point that sets up Serilog logging and reads the command-line arguments. It then installs
 * or uninstalls the Windows service, runs the integration monitor interactively in the console, or
 * hands it to the service control manager. Thread-code arguments such as ACE or TPO each set one
 * flag and turn off the run-all flag; with no codes, all threads are selected. The flags go to the
 * Main constructor, whose instance offers StartUp and ShutDown for console runs and is passed to
 * ServiceBase.Run for service runs.
 */
using GalraRo.MonitorIntegracaoWMS.Installer;
using Serilog;
using System;
using System.ServiceProcess;

namespace GalraRo.MonitorIntegracaoWMS
{
    static class Program
    {
        /// <summary>
        /// Returns the process exit code: 0 after install, uninstall or a normal stop, and -1 when
        /// an error is caught outside service mode.
        /// </summary>
        static int Main(string[] args)
        {
            // Logging goes to the console and to a rolling file whose path comes from the
            // logsFolderPath app setting, at Debug level and above. It is set up first so that
            // argument handling and installer steps are logged.
            Log.Logger = new Serilog.LoggerConfiguration()
              .MinimumLevel.Debug()
              .WriteTo.LiterateConsole()
              .WriteTo.RollingFile(System.Configuration.ConfigurationManager.AppSettings["logsFolderPath"], outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}")
              .CreateLogger();

            // Criando flag para debug do Service em caso de Exception
            Boolean flgDebug = false;

            // Criando flag para debug do Service em caso de Exception
            Boolean IsServiceBase = false;

            // bool para validar quais threads serão rodadas
            Boolean flgAce = false,
                    flgAte = false,
                    flgBts = false,
                    flgCfe = false,
                    flgCfs = false,
                    flgCfi = false,
                    flgCti = false,
                    flgClp = false,
                    flgDce = false,
                    flgMce = false,
                    flgPfe = false,
                    flgRti = false,
                    flgRnv = false,
                    flgTpe = false,
                    flgTpo = false,
                    flgUnd = false,
                    flgRodarTodas = true;

            try
            {
                if (args.Length == 0)
                {
                    flgRodarTodas = true;
                }

                // Arguments are read left to right and matched case-sensitively, and unknown ones
                // are only logged. For example, "-c ACE TPO" runs in the console with only ACE and
                // TPO. "ACE X" keeps flgAce but turns run-all back on, while "X ACE" ends with
                // run-all off.
                foreach (var arg in args)
                {
                    Log.Information("args = \"" + arg + "\"");
                    switch (arg)
                    {
                        // Install returns at once, so arguments after it are never read, and the
                        // whole array, not just the rest, goes to the installer.
                        case "-install":
                        case "-i":
                            MonitorIntegracaoWMSServiceInstaller.Install(args);
                            Log.CloseAndFlush();
                            return 0;
                        case "-uninstall":
                        case "-u":
                            MonitorIntegracaoWMSServiceInstaller.Uninstall(args);
                            Log.CloseAndFlush();
                            return 0;
                        case "-console":
                        case "-c":
                            flgDebug = true;
                            break;
                        // Each thread code sets its own flag and turns off run-all.
                        case "ACE":
                            flgAce = true;
                            flgRodarTodas = false;
                            break;
                        case "ATE":
                            flgAte = true;
                            flgRodarTodas = false;
                            break;
                        case "BTS":
                            flgBts = true;
                            flgRodarTodas = false;
                            break;
                        case "CFE":
                            flgCfe = true;
                            flgRodarTodas = false;
                            break;
                        case "CFS":
                            flgCfs = true;
                            flgRodarTodas = false;
                            break;
                        case "CFI":
                            flgCfi = true;
                            flgRodarTodas = false;
                            break;
                        case "CTI":
                            flgCti = true;
                            flgRodarTodas = false;
                            break;
                        case "CLP":
                            flgClp = true;
                            flgRodarTodas = false;
                            break;
                        case "DCE":
                            flgDce = true;
                            flgRodarTodas = false;
                            break;
                        case "MCE":
                            flgMce = true;
                            flgRodarTodas = false;
                            break;
                        case "PFE":
                            flgPfe = true;
                            flgRodarTodas = false;
                            break;
                        case "RTI":
                            flgRti = true;
                            flgRodarTodas = false;
                            break;
                        case "RNV":
                            flgRnv = true;
                            flgRodarTodas = false;
                            break;
                        case "TPE":
                            flgTpe = true;
                            flgRodarTodas = false;
                            break;
                        case "TPO":
                            flgTpo = true;
                            flgRodarTodas = false;
                            break;
                        case "UND":
                            flgUnd = true;
                            flgRodarTodas = false;
                            break;
                        // X turns run-all back on without clearing codes already set.
                        case "X":
                            flgRodarTodas = true;
                            break;
                    }
                }

                if (args.Length == 0)
                {
                    flgRodarTodas = true;
                    Log.Information("Definindo Rodar todas as threads");
                }

                // Arguments are positional, and flgClp is passed after flgUnd rather than in
                // declaration order, so any change here must match the Main constructor's
                // parameter order.
                Main monitorIntegracaoWMSInstance = new Main(flgAce, flgAte, flgBts, flgCfe, flgCfs, flgCfi, flgCti, flgDce, flgMce, flgPfe, flgRti, flgRnv, flgTpe, flgTpo, flgUnd, flgClp, flgRodarTodas);

                // Checa se a aplicação deve rodar no console
                if (flgDebug)
                {
                    Log.Information("Pressione uma tecla para iniciar.");
                    // StartUp runs right after the prompt is logged; the first key press calls
                    // ShutDown, and the second one ends the program.
                    monitorIntegracaoWMSInstance.StartUp();
                    Console.ReadKey(true);
                    monitorIntegracaoWMSInstance.ShutDown();
                    Log.Information("Serviço parado com sucesso.");
                    Console.ReadKey(true);
                }
                else
                {
                    // The flag marks that ServiceBase.Run is active, so the catch below rethrows
                    // its exceptions to the service host instead of logging them and returning -1.
                    IsServiceBase = true;
                    ServiceBase.Run(monitorIntegracaoWMSInstance);
                    IsServiceBase = false;
                }

                Log.CloseAndFlush();
                return 0;
            }
            catch (Exception e)
            {
                if (IsServiceBase)
                    throw;
                Log.Error(e, "Serviço parado com erro." + e.Message);
                // In console mode, wait for a key so the error stays on screen.
                if (flgDebug)
                {
                    Log.Information("Pressione uma tecla para encerrar.");
                    Console.ReadKey(true);
                }
                // Flushed before returning so that the logged error reaches the file.
                Log.CloseAndFlush();
                return -1;
            }
        }
    }
}
