using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
            // Copied so the tool runs from DOSSIER, where its files are checked; true overwrites
            // the copy from an earlier start in the same test.
            File.Copy(Path.Combine(RACINE, "src/bin/Debug/net48/WebBot.exe"), Path.Combine(DOSSIER, "WebBot.exe"), true);
            // Its output is read here rather than left to the test host's own streams.
            ProcessStartInfo info = new ProcessStartInfo("xvfb-run") { WorkingDirectory = DOSSIER, RedirectStandardOutput = true, RedirectStandardError = true };
            // xvfb-run -a picks a free display number and gives the Windows Forms tool a display.
            foreach (string a in new[] { "-a", "mono", "WebBot.exe" })
                info.ArgumentList.Add(a);
            foreach (string a in args)
                info.ArgumentList.Add(a);
            // HOME isolates Mono's file-backed registry; MONO_PATH lets Mono find the stub
            // Mono.WebKit assembly that MONO_BROWSER_ENGINE=webkit loads.
            info.Environment["HOME"] = HOME;
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["MONO_BROWSER_ENGINE"] = "webkit";
            info.Environment["MONO_PATH"] = Path.Combine(RACINE, "stubs/mono-webkit/bin/Debug/net48");
            Process p = Process.Start(info);
            // Draining both pipes keeps the child from blocking on a full buffer; with no handlers
            // attached, the lines are dropped.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            PROCESSUS.Add(p);
            return p;
        }

        /// <summary>
        /// Polls up to 300 times at 100 ms, about 30 seconds, then returns one last check.
        /// </summary>
        private static bool Attendre(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// Gives null instead of an exception while the file is absent or being written, so polls
        /// can compare the result.
        /// </summary>
        private static string Lire(string fichier)
        {
            try { return File.ReadAllText(fichier); }
            catch (IOException) { return null; }
        }

        // Serves "<html><body>/N</body></html>" for the path /N on a port of its own, counting requests.
        private readonly HttpListener SERVEUR = new HttpListener();
        private readonly ConcurrentDictionary<string, int> REQUETES = new ConcurrentDictionary<string, int>();
        private string URL;

        private void Servir()
        {
            // Port 0 lets the system pick a free port, which is released at once for HttpListener
            // to take.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            URL = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            SERVEUR.Prefixes.Add(URL + "/");
            SERVEUR.Start();
            new Thread(() =>
            {
                while (SERVEUR.IsListening)
                {
                    HttpListenerContext c;
                    try { c = SERVEUR.GetContext(); }
                    catch (HttpListenerException) { return; }
                    REQUETES.AddOrUpdate(c.Request.Url.AbsolutePath, 1, (k, n) => n + 1);
                    byte[] page = Encoding.UTF8.GetBytes(Page(c.Request.Url.AbsolutePath));
                    c.Response.OutputStream.Write(page);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        // The page /3 holds a frame, which the engine completes before the page.
        private static string Page(string chemin)
        {
            // For /3 the stub engine finishes the frame first, with the text read only up to
            // <html><body><iframe src="/cadre">, so a tool that saved the page then would fail
            // Telecharge for 3.
            return "<html><body>" + (chemin == "/3" ? "<iframe src=\"/cadre\"></iframe>" : "") + chemin + "</body></html>";
        }

        // Writes the job file whole, as the main tool's new file appears.
        private void Travaux(string id, params string[] lignes)
        {
            // The rename makes id.dat appear whole; File.Move throws if id.dat still exists, so
            // tests wait for the tool to delete the previous one.
            File.WriteAllLines(Path.Combine(DOSSIER, "travaux.tmp"), lignes);
            File.Move(Path.Combine(DOSSIER, "travaux.tmp"), Path.Combine(DOSSIER, id + ".dat"));
        }

        private bool Telecharge(string id, int n)
        {
            return Attendre(() => Lire(Path.Combine(DOSSIER, id + "_" + n + ".dat")) == Page("/" + n));
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree that xvfb-run started, and the wait lets it release
            // the folders before they are deleted.
            SERVEUR.Close();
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
            // Mono stores the registry as XML under HOME/.mono; with a fresh HOME the file starts
            // absent and Lire gives null.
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

        [Fact]
        public void TelechargementEcritChaquePage()
        {
            Servir();
            Travaux("T", "0|" + URL + "/0", "1|" + URL + "/1", "3|" + URL + "/3");
            Demarrer("T");
            Assert.True(Telecharge("T", 0));
            Assert.True(Telecharge("T", 1));
            Assert.True(Telecharge("T", 3));
            // Checked without waiting: the job file must be gone once the last page's file is
            // complete.
            Assert.False(File.Exists(Path.Combine(DOSSIER, "T.dat")));
        }

        [Fact]
        public void CompteurIgnoreLesLignesDejaPrises()
        {
            Servir();
            Travaux("T", "0|" + URL + "/0", "1|" + URL + "/1");
            Demarrer("T");
            Assert.True(Telecharge("T", 1));
            Assert.True(Attendre(() => !File.Exists(Path.Combine(DOSSIER, "T.dat"))));
            // The second file repeats the two lines already taken and adds one, so only /2 must be
            // fetched; /0 and /1 stay at one request each.
            Travaux("T", "0|" + URL + "/0", "1|" + URL + "/1", "2|" + URL + "/2");
            Assert.True(Telecharge("T", 2));
            Assert.Equal(1, REQUETES["/0"]);
            Assert.Equal(1, REQUETES["/1"]);
        }

        [Fact]
        public void LigneIllisibleAbandonnee()
        {
            Servir();
            Travaux("T", "0|not a url", "1|" + URL + "/1");
            Demarrer("T");
            Assert.True(Telecharge("T", 1));
            Assert.False(File.Exists(Path.Combine(DOSSIER, "T_0.dat")));
        }

        [Fact]
        public void NouveauFichierDeMemeTailleLu()
        {
            Servir();
            Travaux("T", "0|" + URL + "/0");
            Demarrer("T");
            Assert.True(Telecharge("T", 0));
            Assert.True(Attendre(() => !File.Exists(Path.Combine(DOSSIER, "T.dat"))));
            // Both files hold one line of equal length, so this new T.dat has the same size as the
            // first yet must still be read.
            Travaux("T", "1|" + URL + "/1");
            Assert.True(Telecharge("T", 1));
        }
    }
}
