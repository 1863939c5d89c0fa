/*
 * Runs a Windows service whose worker thread calls ExecutarProcedimento over and over, sleeping a
 * configured number of minutes between passes. It also installs that service and writes a
 * PostgreSQL (Npgsql) connection string into the service's config. OnStart starts the thread and
 * OnStop aborts it. Each caught exception is written to the Windows event log together with the
 * ConnDB connection string with its password removed. ProjectInstaller first registers the
 * service, then replaces ConnDB using the install parameters. Two static helpers read and write
 * single keys in the running program's config.
 */
using Repositorio.Services.FendaNix;
using Repositorio.Util;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Data.Common;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace FendaNix
{
    public class FendaNix : ServiceBase
    {
        /// <summary>
        /// Worker thread created in OnStart and aborted in OnStop, so OnStop expects OnStart to
        /// have assigned it.
        /// </summary>
        private Thread threadServicoEnvioEmail;
        private IContainer components;

        public FendaNix()
        {
            InitializeComponent();


        }

        protected override void OnStart(string[] args)
        {
            // Only creating and starting the thread is guarded here. Errors inside the loop are
            // handled by ProcessarEnvioEmail itself.
            try
            {
                threadServicoEnvioEmail = new Thread(ProcessarEnvioEmail);
                threadServicoEnvioEmail.Start();
            }
            catch (Exception exc)
            {
                var message = exc.Message == null ? "" : exc.Message.ToString();
                var innerException = exc.InnerException == null ? "" : exc.InnerException.ToString();
                var stackTrace = exc.StackTrace == null ? "" : exc.StackTrace.ToString();
                var conexao = ConexaoSemSenha();
                EventoWindows.GravarEvento("FendaNix", "ServicoGerarFilaEmail",
                $"Message: {message};\r\n InnerException: {innerException};\r\n StackTrace: {stackTrace};\r\n Conexao: {conexao}",
                EventLogEntryType.Error);
                // A thread that cannot start leaves the service with nothing to do, so the error
                // is logged and the service stops instead of running idle.
                this.Stop();
            }
        }
        protected override void OnStop()
        {
            threadServicoEnvioEmail.Abort();
        }

        private void ProcessarEnvioEmail()
        {
            // One instance is created for the life of the thread and reused on every pass, so any
            // state it keeps carries over between passes.
            Repositorio.Services.FendaNix.FendaNix procEmail = new Repositorio.Services.FendaNix.FendaNix();
            while (true)
            {
                try
                {
                    // Any exception is caught and logged inside the loop, so a failed pass does
                    // not end the thread; the next pass still runs after the sleep.
                    procEmail.ExecutarProcedimento();
                }
                catch (Exception exc)
                {
                    var message = exc.Message == null ? "" : exc.Message.ToString();
                    var innerException = exc.InnerException == null ? "" : exc.InnerException.ToString();
                    var stackTrace = exc.StackTrace == null ? "" : exc.StackTrace.ToString();
                    var conexao = ConexaoSemSenha();
                    EventoWindows.GravarEvento("FendaNix", "ServicoGerarFilaEmail",
                        $"Message: {message};\r\n InnerException: {innerException};\r\n StackTrace: {stackTrace};\r\n Conexao: {conexao}",
                        EventLogEntryType.Error);
                }

                // The interval is read from ParametroSistema on every pass, so a changed value
                // takes effect after the current sleep. For example, 5 becomes a five-minute
                // pause, and 0 means no pause between passes.
                Thread.Sleep(
                    BuscaTempoPadrao(procEmail.ParametroSistema.TempoPadraoProcessamento)
                );
            }
        }

        /// <summary>
        /// Busca o tempo em minutos que utilizará na sleep da thread de envio de e-mail
        /// </summary>
        private TimeSpan BuscaTempoPadrao(int TempoMinuto)
        {
            // Stays zero unless the conversion below succeeds.
            TimeSpan TempoPadrao = new TimeSpan();

            try
            {
                // Hours 0, minutes TempoMinuto, seconds 0; for example, 15 gives 00:15:00.
                TempoPadrao = new TimeSpan(0, TempoMinuto, 0);
            }
            catch (Exception exc)
            {
                var message = exc.Message == null ? "" : exc.Message.ToString();
                var innerException = exc.InnerException == null ? "" : exc.InnerException.ToString();
                var stackTrace = exc.StackTrace == null ? "" : exc.StackTrace.ToString();
                var conexao = ConexaoSemSenha();
                EventoWindows.GravarEvento("FendaNix", "ServicoGerarFilaEmail",
                    $"Message: {message};\r\n InnerException: {innerException};\r\n StackTrace: {stackTrace};\r\n Conexao: {conexao}",
                    EventLogEntryType.Error);

                // Aborts the worker thread itself, since this method runs on that thread.
                threadServicoEnvioEmail.Abort($"Erro na busca do tempo padrão: {exc.Message}");
            }

            return TempoPadrao;
        }

        /// <summary>
        /// Retorna a connection string sem a senha, para gravação no log.
        /// </summary>
        private static string ConexaoSemSenha()
        {
            // Reads the ConnDB entry that ProjectInstaller.Install writes at install time.
            var conexao = ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString;
            try
            {
                // DbConnectionStringBuilder parses key=value pairs with case-insensitive keys.
                // Both common spellings of the password key are removed, so neither reaches the
                // event log.
                var builder = new DbConnectionStringBuilder { ConnectionString = conexao };
                builder.Remove("Password");
                builder.Remove("Pwd");
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                // A connection string the builder cannot parse is logged as empty rather than raw,
                // so a password in it is not exposed.
                return "";
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "FendaNix";
        }
    }

    static class Program
    {

        private static void Main()
        {
            #region Servico

            // Hands the service to the service control manager and blocks until the service stops.
            ServiceBase.Run(new FendaNix());
            #endregion

        }
    }

    /// <summary>
    /// RunInstaller(true) lets install tools such as installutil find and run this installer.
    /// </summary>
    [System.ComponentModel.RunInstallerAttribute(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Chooses whether GravarConfiguracao and LerConfiguracao work on connectionStrings or
        /// appSettings.
        /// </summary>
        public enum enuSecao
        {
            ConnectionString,
            AppSettings
        }

        public ProjectInstaller()
        {
            this.InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The base installers run first and register the service; the config file is updated
            // only after that succeeds.
            base.Install(stateSaver);

            // These values come from the install command line as /DbHost=..., /DbPort=..., and so
            // on. A missing one is used as it comes back from Parameters.
            string instanceName = Context.Parameters["DbHost"];
            string port = Context.Parameters["DbPort"];
            string databaseName = Context.Parameters["DbName"];
            string userName = Context.Parameters["DbUser"];
            string password = Context.Parameters["DbPass"];
           

            ConnectionStringSettings connectionString = null;

            //criando a connectionstring
            if (!String.IsNullOrEmpty(password))
            {
                // Example: DbHost=localhost, DbPort=5432, DbName=app, DbUser=svc, DbPass=x gives
                // "Application
                // Name=FendaNix;EntityAdminDatabase=app;Database=app;Host=localhost;Port=5432;Username=svc;Password=x;CommandTimeout=240;...".
                connectionString = new ConnectionStringSettings("ConnDB", "Application Name=FendaNix;EntityAdminDatabase=" + databaseName +
                                                                                                    @";Database=" + databaseName +
                                                                                                    @";Host=" + instanceName +
                                                                                                    @";Port=" + port +
                                                                                                    @";Username=" + userName +
                                                                                                    @";Password=" + password +
                                                                                                    @";CommandTimeout=240;ConnectionIdleLifetime=5;ConnectionPruningInterval=5;"
                                                                 , "Npgsql");
            }
            else
            {
                // Same string with no Password segment, used when DbPass is empty or absent.
                connectionString = new ConnectionStringSettings("ConnDB", "Application Name=FendaNix;EntityAdminDatabase=" + databaseName +
                                                                                                @";Database=" + databaseName +
                                                                                                @";Host=" + instanceName +
                                                                                                @";Port=" + port +
                                                                                                @";Username=" + userName +
                                                                                                @";CommandTimeout=240;ConnectionIdleLifetime=5;ConnectionPruningInterval=5;"
                                                                 , "Npgsql");
            }
           
            

            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Context.Parameters["assemblypath"]), "..");
            // Opens the config file next to the installed executable, not the installer's own
            // config.
            var configFile = ConfigurationManager.OpenExeConfiguration(Context.Parameters["assemblypath"]);
            // Removing before adding keeps only one ConnDB entry, even when the service is
            // reinstalled over an existing config.
            configFile.ConnectionStrings.ConnectionStrings.Remove("ConnDB");
            configFile.ConnectionStrings.ConnectionStrings.Add(connectionString);
            configFile.Save();

           
        }



        /// <summary>
        /// Grava um valor de configuração no App.config.
        /// </summary>
        /// <param name="pChave">Chave que será configurada.</param>
        /// <param name="pValor">Valor que será configurado.</param>
        /// <param name="pSecao">Seção de configuração que será gravada.</param>
        public static void GravarConfiguracao(string pChave, string pValor, enuSecao pSecao)
        {
            // Works on the config of the executable currently running, unlike Install, which
            // targets the installed assembly path.
            var handle = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (pSecao == enuSecao.ConnectionString)
            {
                handle.ConnectionStrings.ConnectionStrings.Remove(pChave);
            }
            else
            {
                handle.AppSettings.Settings.Remove(pChave);
            }
            // The removal is saved on its own, then the new value is added and saved again.
            handle.Save();

            //Adiciona nova chave
            if (pSecao == enuSecao.ConnectionString)
            {
                // Connection strings added here get no provider name, unlike the Npgsql entry
                // written by Install.
                handle.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings(pChave, pValor));
            }
            else
            {
                handle.AppSettings.Settings.Add(pChave, pValor);
            }
            handle.Save();
        }

        /// <summary>
        /// Lê um valor de configuração do App.config.
        /// </summary>
        /// <param name="pChave">Chave que será lida.</param>
        /// <param name="pSecao">Seção de configuração que será lida.</param>
        /// <returns>Retorna o valor lido no App.config.</returns>
        public static string LerConfiguracao(string pChave, enuSecao pSecao)
        {
            // Reads through ConfigurationManager's loaded sections, which Save in
            // GravarConfiguracao does not reload.
            if (pSecao == enuSecao.ConnectionString)
            {
                return ConfigurationManager.ConnectionStrings[pChave].ToString();
            }
            else
            {
                return ConfigurationManager.AppSettings[pChave].ToString();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Registers the service to run as LocalSystem and to start automatically with Windows. No
        /// user name or password is needed for that account.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.Description = "Serviço para gerar fila de e-mail.";
            this.serviceInstaller1.DisplayName = "FendaNix2";
            this.serviceInstaller1.ServiceName = "FendaNix2";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }
}
