// Stand-in for the .NET Framework's InstallUtil.exe, which Mono's installutil does not replace here: Mono's passes no
// /Key=Value parameters to the installers, sets no assemblypath and lowercases the values it parses.
// Use: InstallUtil.exe /Key=Value ... path/Programa.exe
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    static class Program
    {
        /// <summary>
        /// Cria cada Installer marcado com [RunInstaller(true)] do executável e chama Install, com os parâmetros
        /// /Chave=Valor como foram dados e assemblypath com o caminho completo do executável.
        /// </summary>
        private static void Main(string[] pArgumentos)
        {
            string caminho = Path.GetFullPath(pArgumentos.Last());
            foreach (Type tipo in Assembly.LoadFrom(caminho).GetTypes())
            {
                var atributo = tipo.GetCustomAttribute<RunInstallerAttribute>();
                if (atributo == null || !atributo.RunInstaller || !typeof(Installer).IsAssignableFrom(tipo))
                {
                    continue;
                }

                var instalador = (Installer)Activator.CreateInstance(tipo);
                instalador.Context = new InstallContext();
                foreach (string parametro in pArgumentos.Take(pArgumentos.Length - 1))
                {
                    int separador = parametro.IndexOf('=');
                    instalador.Context.Parameters[parametro.Substring(1, separador - 1)] = parametro.Substring(separador + 1);
                }
                instalador.Context.Parameters["assemblypath"] = caminho;
                instalador.Install(new Hashtable());
            }
        }
    }
}
