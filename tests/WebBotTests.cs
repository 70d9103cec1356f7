using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace WebBot.Tests
{
    // Starts the built WebBot.exe as the README does, in a folder of the test's own.
    public class WebBotTests : IDisposable
    {
        private static readonly string RACINE = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        private readonly string DOSSIER = Directory.CreateTempSubdirectory("webbot").FullName;
        private readonly string HOME = Directory.CreateTempSubdirectory("webbot-home").FullName;
        private readonly List<Process> PROCESSUS = new List<Process>();

        private Process Demarrer(params string[] args)
        {
            File.Copy(Path.Combine(RACINE, "src/bin/Debug/net48/WebBot.exe"), Path.Combine(DOSSIER, "WebBot.exe"), true);
            ProcessStartInfo info = new ProcessStartInfo("xvfb-run") { WorkingDirectory = DOSSIER };
            foreach (string a in new[] { "-a", "mono", "WebBot.exe" })
                info.ArgumentList.Add(a);
            foreach (string a in args)
                info.ArgumentList.Add(a);
            info.Environment["HOME"] = HOME;
            info.Environment["MONO_IOMAP"] = "all";
            Process p = Process.Start(info);
            PROCESSUS.Add(p);
            return p;
        }

        private static bool Attendre(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        private static string Lire(string fichier)
        {
            try { return File.ReadAllText(fichier); }
            catch (IOException) { return null; }
        }

        public void Dispose()
        {
            foreach (Process p in PROCESSUS)
            {
                p.Kill(true);
                p.WaitForExit();
            }
            Directory.Delete(DOSSIER, true);
            Directory.Delete(HOME, true);
        }

        [Fact]
        public void SansIdFinitAussitotSansFichier()
        {
            Process p = Demarrer();
            Assert.True(p.WaitForExit(20000));
            Assert.Equal(0, p.ExitCode);
            Assert.Equal(new[] { Path.Combine(DOSSIER, "WebBot.exe") }, Directory.GetFileSystemEntries(DOSSIER));
        }

        [Fact]
        public void EmulationNavigateurEcriteUneSeuleFois()
        {
            string values = Path.Combine(HOME, ".mono/registry/CurrentUser/software/microsoft/internet explorer/main/featurecontrol/feature_browser_emulation/values.xml");
            Process p = Demarrer("7");
            // The engine's version is 1.0 or 4.0 (the stand-in or Mono's null engine): below 8, hence 7000.
            Assert.True(Attendre(() => Lire(values)?.Contains("<value name=\"WebBot.exe\"\ntype=\"int\">7000</value>") == true), Lire(values));

            p.Kill(true);
            p.WaitForExit();

            // A value already there is kept.
            File.WriteAllText(values, "<values>\n<value name=\"WebBot.exe\"\ntype=\"int\">11001</value>\n</values>");
            Assert.True(Demarrer().WaitForExit(20000));
            Assert.Contains(">11001<", Lire(values));
        }
    }
}
