/*
 * Exercises the e-mail queue service, the routine that refreshes the processing interval and the
 * installer against the database named by "ConnDB" in the test assembly's own .config. Executar
 * and Aguardar are shared helpers: the first runs one SQL statement on a fresh connection, the
 * second polls a condition for up to ten seconds. Tests that rename database objects or change
 * parametro_sistema restore them in finally blocks, because later tests read the same rows.
 * Parallel runs are disabled for the same reason, so each test sees only its own changes.
 */
using Npgsql;
using System;
using System.Collections;
using System.Configuration;
using System.Configuration.Install;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

// Os testes dividem as linhas do banco, o log de eventos e o .config da dll de testes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendaNix.Testes
{
    /// <summary>
    /// Testes do serviço, da rotina da fila de e-mail e do instalador.
    /// </summary>
    public class FendaNixTestes
    {
        /// <summary>
        /// Chama OnStart e OnStop como o mono-service os chama, e expõe a thread do serviço.
        /// </summary>
        private class ServicoTeste : FendaNix
        {
            /// <summary>
            /// OnStart and OnStop are not public on the base service, so this subclass gives the
            /// tests a way to drive its start and stop.
            /// </summary>
            public void Iniciar() { OnStart(new string[0]); }
            public void Parar() { OnStop(); }
            /// <summary>
            /// Reads the base class's private thread field by reflection so tests can Join it or
            /// check its state. A rename of that field makes GetField return null and this property
            /// throw.
            /// </summary>
            public Thread Thread => (Thread)typeof(FendaNix).GetField("threadServicoEnvioEmail", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
        }

        /// <summary>
        /// Executa um comando no banco de "ConnDB" e retorna a primeira coluna da primeira linha.
        /// </summary>
        private static object Executar(string pSql, params NpgsqlParameter[] pParametros)
        {
            using (var conexao = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString))
            using (var comando = new NpgsqlCommand(pSql, conexao))
            {
                conexao.Open();
                // The parameters are added after Open. Every call opens and disposes its own
                // connection, so no state is kept between statements.
                comando.Parameters.AddRange(pParametros);
                return comando.ExecuteScalar();
            }
        }

        /// <summary>
        /// Aguarda até dez segundos que a condição seja verdadeira.
        /// </summary>
        private static bool Aguardar(Func<bool> pCondicao)
        {
            // Polls at most 100 times with 100 ms sleeps, for about 10 seconds in all.
            for (var i = 0; i < 100 && !pCondicao(); i++)
            {
                Thread.Sleep(100);
            }
            // Checks once more after the loop, so a condition that turns true during the last
            // sleep still passes.
            return pCondicao();
        }

        [Fact]
        public void ServicoEnfileiraCadaEmailUmaVezEParaNoOnStop()
        {
            var ids = new int[2];
            for (var i = 0; i < ids.Length; i++)
            {
                // RETURNING id gives the new row's key through ExecuteScalar, so the test watches
                // only its own two e-mails and ignores other rows in fila_email.
                ids[i] = (int)Executar("INSERT INTO email (destinatario, assunto, mensagem) VALUES (@destinatario, @assunto, 'Teste') RETURNING id",
                    new NpgsqlParameter("destinatario", "teste@exemplo.com"), new NpgsqlParameter("assunto", "Teste " + i));
            }

            var servico = new ServicoTeste();
            servico.Iniciar();
            // count(*) comes back as bigint, hence the cast to long. The service must queue both
            // inserted ids within the ten-second wait.
            Assert.True(Aguardar(() => (long)Executar("SELECT count(*) FROM fila_email WHERE email_id = ANY(@ids)", new NpgsqlParameter("ids", ids)) == 2));
            servico.Parar();

            // Join returns false if the service thread is still running 10 s after OnStop, which
            // fails the test.
            Assert.True(servico.Thread.Join(10000));
        }

        /// <summary>
        /// Sem o procedimento, ou sem parametro_sistema já na partida, a execução falha e o serviço segue.
        /// </summary>
        [Theory]
        [InlineData("PROCEDURE gerar_fila_email()", "gerar_fila_email")]
        [InlineData("TABLE parametro_sistema", "parametro_sistema")]
        public void FalhaDaExecucaoGravaEventoComConexaoSemSenha(string pObjeto, string pNome)
        {
            // Sends Mono's EventLog to a new temporary folder, so the "FendaNix" log checked below
            // holds only the events from this run.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // Renames the procedure or table so that the service's first run fails. For example,
            // "TABLE parametro_sistema" becomes parametro_sistema_ausente.
            Executar("ALTER " + pObjeto + " RENAME TO " + pNome + "_ausente");
            var servico = new ServicoTeste();
            try
            {
                servico.Iniciar();
                // A thread só dorme depois de gravar o evento inteiro.
                Assert.True(Aguardar(() => servico.Thread.ThreadState == System.Threading.ThreadState.WaitSleepJoin && EventLog.Exists("FendaNix")));
            }
            finally
            {
                servico.Parar();
                // Renames the object back. For "PROCEDURE gerar_fila_email()" the Replace builds
                // "ALTER PROCEDURE gerar_fila_email_ausente() RENAME TO gerar_fila_email".
                Executar("ALTER " + pObjeto.Replace(pNome, pNome + "_ausente") + " RENAME TO " + pNome);
            }

            // The log is new for this test, so its first entry is the error written by the failed
            // run.
            var entrada = new EventLog("FendaNix").Entries[0];
            Assert.Equal("ServicoGerarFilaEmail", entrada.Source);
            Assert.Equal(EventLogEntryType.Error, entrada.EntryType);
            Assert.Contains(pNome, entrada.Message);
            // If "Conexao:" is missing, IndexOf gives -1 and Substring throws, so the test fails
            // there.
            var conexao = entrada.Message.Substring(entrada.Message.IndexOf("Conexao:"));
            Assert.Contains("host=127.0.0.1", conexao, StringComparison.OrdinalIgnoreCase);
            // The connection text written to the log may show the host, but the password key must
            // not appear in it.
            Assert.DoesNotContain("password", conexao, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void ExecutarProcedimentoLeTempoPadraoAlterado()
        {
            var procedimento = new Repositorio.Services.FendaNix.FendaNix();
            var tempoOriginal = (int)Executar("SELECT tempo_padrao_processamento FROM parametro_sistema");
            // Stores a value one higher than the current one, so the assertion can only pass if
            // ExecutarProcedimento reads the table again.
            Executar("UPDATE parametro_sistema SET tempo_padrao_processamento = @tempo", new NpgsqlParameter("tempo", tempoOriginal + 1));
            try
            {
                procedimento.ExecutarProcedimento();
                Assert.Equal(tempoOriginal + 1, procedimento.ParametroSistema.TempoPadraoProcessamento);
            }
            finally
            {
                Executar("UPDATE parametro_sistema SET tempo_padrao_processamento = @tempo", new NpgsqlParameter("tempo", tempoOriginal));
            }
        }

        [Theory]
        [InlineData("Segredo")]
        [InlineData("")]
        public void InstallGravaConnDBNaConfiguracaoDoServico(string pSenha)
        {
            var pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var exe = Path.Combine(pasta, "FendaNix.exe");
            // Copies the assembly that holds ProjectInstaller, with a .config whose ConnDB is
            // "Host=antigo", so the test can check that Install replaces the old entry.
            File.Copy(typeof(ProjectInstaller).Assembly.Location, exe);
            File.WriteAllText(exe + ".config", "<configuration><connectionStrings><add name=\"ConnDB\" connectionString=\"Host=antigo\" /></connectionStrings></configuration>");

            // Preenche o contexto como o InstallUtil de stubs/ o preenche.
            var instalador = new ProjectInstaller { Context = new InstallContext() };
            instalador.Context.Parameters["DbHost"] = "Servidor";
            instalador.Context.Parameters["DbPort"] = "5433";
            instalador.Context.Parameters["DbName"] = "Base";
            instalador.Context.Parameters["DbUser"] = "Usuario";
            // The empty-password case checks what is written when DbPass is blank.
            instalador.Context.Parameters["DbPass"] = pSenha;
            instalador.Context.Parameters["assemblypath"] = exe;
            instalador.Install(new Hashtable());

            var conexao = ConfigurationManager.OpenExeConfiguration(exe).ConnectionStrings.ConnectionStrings["ConnDB"];
            Assert.Equal("ConnDB", conexao.Name);
            Assert.Equal("Npgsql", conexao.ProviderName);
            var builder = new DbConnectionStringBuilder { ConnectionString = conexao.ConnectionString };
            Assert.Equal("Servidor", builder["Host"]);
            Assert.Equal("5433", builder["Port"]);
            Assert.Equal("Base", builder["Database"]);
            Assert.Equal("Usuario", builder["Username"]);
            // With an empty DbPass the test expects no Password key at all, so TryGetValue fails
            // and the value compared is null.
            Assert.Equal(pSenha == "" ? null : pSenha, builder.TryGetValue("Password", out var senha) ? senha : null);
        }

        [Fact]
        public void GravarConfiguracaoELerConfiguracaoEmCadaSecao()
        {
            var valor = Guid.NewGuid().ToString();
            // Both writes go to the test assembly's own .config, which OpenExeConfiguration(None)
            // then reads back.
            ProjectInstaller.GravarConfiguracao("ChaveTeste", valor, ProjectInstaller.enuSecao.AppSettings);
            ProjectInstaller.GravarConfiguracao("ConexaoTeste", "Host=" + valor, ProjectInstaller.enuSecao.ConnectionString);

            var configuracao = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            Assert.Equal(valor, configuracao.AppSettings.Settings["ChaveTeste"].Value);
            Assert.Equal("Host=" + valor, configuracao.ConnectionStrings.ConnectionStrings["ConexaoTeste"].ConnectionString);

            // "ChaveLida" is expected to hold "ValorTeste" already in the test .config, since this
            // test never writes it.
            Assert.Equal("ValorTeste", ProjectInstaller.LerConfiguracao("ChaveLida", ProjectInstaller.enuSecao.AppSettings));
            Assert.Equal(ConfigurationManager.ConnectionStrings["ConnDB"].ConnectionString, ProjectInstaller.LerConfiguracao("ConnDB", ProjectInstaller.enuSecao.ConnectionString));
        }
    }
}
