using System;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Collections.Specialized;
using System.Diagnostics;
using Microsoft.Win32;

namespace WebBot
{
    class Program
    {
        public static bool ANALYSE_LOG = false;

        public static bool ERREUR_LOG = false;

        static private bool UPDATE_BROWSER = true;

        public static string ID_RECHERCHE = String.Empty;

        [STAThread]
        static void Main(string[] args)
        {
            //Mise a jours du navigateur
            if(UPDATE_BROWSER) {
                int majorVer, intIEver; //Utiliser pour la modification du registre afin d'utiliser la version du navigateur installé
                using (WebBrowser WBver = new WebBrowser())
                {
                    majorVer = WBver.Version.Major;
                }
                // Maps the installed IE major version to the emulation value for that version,
                // e.g. 11 gives 11001, falling back to 7000.
                if (majorVer >= 11)
                    intIEver = 11001;
                else if (majorVer == 10)
                    intIEver = 10001;
                else if (majorVer == 9)
                    intIEver = 9999;
                else if (majorVer == 8)
                    intIEver = 8888;

                else
                    intIEver = 7000;

                try
                {
                    // Values under FEATURE_BROWSER_EMULATION keyed by the exe name choose the IE
                    // mode used by the embedded control; without it WebBrowser renders in IE7
                    // mode. An existing value is never overwritten, so a later IE upgrade keeps
                    // the old mode.
                    using (RegistryKey Regkey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION", RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (Regkey.GetValue(Process.GetCurrentProcess().ProcessName + ".exe") == null) 
                            Regkey.SetValue(Process.GetCurrentProcess().ProcessName + ".exe", intIEver, RegistryValueKind.DWord);
                    }
                }
                catch
                {
                    if(ANALYSE_LOG)
                        Console.WriteLine("[ERREUR MISE A JOUR BROWSER]");
                }
            }

            //Verif 
            if (args.Length == 0)
            {
                if (ANALYSE_LOG) Console.WriteLine("[ID DE LA RECHERCHE NON PRESENTE DANS LES PARAMETTRES]");
            }
            else
            {
                //Initialisation
                ID_RECHERCHE = args[0];

                if (ANALYSE_LOG) Console.WriteLine("[INITIALISATION]");
                RECHERCHE_URL_FILE = Application.StartupPath + "\\" + ID_RECHERCHE + ".dat";

                //Toute les 400 milliseconds on check le fichier de recherche d'URL / Toute les 3 secondes pour les recherche Google
                TIMER_ANALYSE_FICHIER_URL.Interval = 400;
                // Search ids containing "G" poll every 3 s instead of 400 ms.
                if(ID_RECHERCHE.Contains("G"))
                    TIMER_ANALYSE_FICHIER_URL.Interval = 3000;

                TIMER_ANALYSE_FICHIER_URL.Tick +=new EventHandler(ANALYSE_FICHIER_URL);
                TIMER_ANALYSE_FICHIER_URL.Start();


                if (ANALYSE_LOG) Console.WriteLine("[TELECHARGEMENT URL]");

                // Main never returns once the job file is in use: this loop is the message pump.
                // DoEvents is what lets the timer tick and the WebBrowser raise DocumentCompleted
                // on this STA thread; without it no page would ever finish and IS_BUSY would stay
                // true. CLOSE is never set.
                while (!CLOSE)
                {
                    // Only one page is handed to the browser at a time; the next URL waits until
                    // URL_TELECHARGEMENT has written the previous page and cleared IS_BUSY.
                    if (NAVIGATEUR.IS_BUSY == false)
                    {
                        if (URL_ANALYSE.Count == 0)
                        {
                            if (ANALYSE_LOG) Console.WriteLine("[AUCUNE URL DISPONIBLE ]");
                        }
                        else
                        {
                            try
                            {
                                if (ANALYSE_LOG) Console.WriteLine("[TELECHARGEMENT DE " + URL_ANALYSE[0] + " ]");
                                // The line is read before RemoveAt so a failure in SET_URL still
                                // drops it; a bad entry is skipped rather than retried forever.
                                string URLa = URL_ANALYSE[0];
                                URL_ANALYSE.RemoveAt(0);
                                NAVIGATEUR.SET_URL(URLa);
                                Application.DoEvents();
                            }
                            catch
                            {
                                if (ERREUR_LOG) Console.WriteLine("[ERREUR] Suppression d'une URL dans URL_ANALYSE");
                            }
                        }
                    }
                    else
                    {
                        if (ANALYSE_LOG) Console.WriteLine("[NAVIGATEUR BUSY ]");
                    }
                    Application.DoEvents();
                    Thread.Sleep(200);
                }
            }
        }
        
        
        static private string RECHERCHE_URL_FILE = String.Empty;
        static private long RECHERCHE_URL_FILE_SIZE = 0;
        static StringCollection URL_ANALYSE = new StringCollection();
        static private System.Windows.Forms.Timer TIMER_ANALYSE_FICHIER_URL = new System.Windows.Forms.Timer();
        static private Navigateur NAVIGATEUR = new Navigateur();
        static private int NAVIGATEUR_URL_COMPTEUR = 0;
        static private bool CLOSE = false;



        static private void ANALYSE_FICHIER_URL(object sender, EventArgs e)
        {
            // While a page is loading the file is not read at all; the timer is stopped during the
            // read so a DoEvents inside the loop cannot re-enter this handler.
            if (NAVIGATEUR.IS_BUSY == false)
            {
                //On arrette le timer
                TIMER_ANALYSE_FICHIER_URL.Stop();
                try
                {
                    FileInfo fileInfo;
                    if (File.Exists(RECHERCHE_URL_FILE))
                    {
                        if (ANALYSE_LOG) Console.WriteLine("[OUVERTURE FICHIER ANALYSE URL : " + RECHERCHE_URL_FILE + "]");
                        fileInfo = new FileInfo(RECHERCHE_URL_FILE);

                        //Si le fichier a été modifié
                        if (RECHERCHE_URL_FILE_SIZE != fileInfo.Length)
                        {
                            if (ANALYSE_LOG) Console.WriteLine("[CHARGEMENT ANALYSE URL]");
                            string[] file_lines = File.ReadAllLines(RECHERCHE_URL_FILE);

                            //Ajoute seulement les URL qui n'on pas étés ajouté a l'analyse
                            foreach (string linea in file_lines)
                            {
                                Application.DoEvents();

                                //Analyse si l'URL a ete ajouté ou non
                                int NUM = Convert.ToInt32(linea.Split('|')[0]);
                                // NAVIGATEUR_URL_COMPTEUR holds one more than the last number
                                // taken, so lines already queued are ignored when the file is read
                                // again. Example: after lines 0..4 it is 5, and a rewritten file
                                // with 0..7 adds only 5, 6 and 7. Numbers below the counter are
                                // dropped, so ids must grow.
                                if (NUM >= NAVIGATEUR_URL_COMPTEUR)
                                {
                                    URL_ANALYSE.Add(linea);
                                    NAVIGATEUR_URL_COMPTEUR = NUM;
                                    if (ANALYSE_LOG) Console.WriteLine("[ * AJOUT DE : " + linea + " ] INDEX => " + NAVIGATEUR_URL_COMPTEUR.ToString());

                                    //Pour eviter des ajouts 2 fois du même URL vu qu'avec les memes recherche ce devant etre les mêmes
                                    NAVIGATEUR_URL_COMPTEUR++;
                                }
                            }


                            RECHERCHE_URL_FILE_SIZE = fileInfo.Length;
                            //Supprimer le fichier pour eviter les doublons
                            try
                            {
                                // The file is deleted once read, so the next version written by
                                // the main tool contains only new lines; the counter still guards
                                // against a file that was not deleted.
                                File.Delete(RECHERCHE_URL_FILE);
                                // A deleted file leaves no size behind: the next file is read
                                // whatever its length, while one that could not be deleted is
                                // skipped until its size changes.
                                RECHERCHE_URL_FILE_SIZE = 0;
                            }
                            catch
                            {
                                if (ERREUR_LOG) Console.WriteLine("[ERREUR] Suppression de " + RECHERCHE_URL_FILE);
                            }
                        }
                        else
                        {
                            if (ANALYSE_LOG) Console.WriteLine("[ANALYSE URL SANS MODIFICATION : Sortie ]");
                        }
                    }
                    else
                    {
                        if (ANALYSE_LOG) Console.WriteLine("[FICHIER DE RECHERCHE D'URL INTROUVABLE] -> " + RECHERCHE_URL_FILE);
                    }

                }
                catch
                {
                    if (ANALYSE_LOG) Console.WriteLine("[ECHEC CHARGEMENT ANALYSE URL: sortie ]");
                }

                //On redemare le timer
                TIMER_ANALYSE_FICHIER_URL.Start();
            }
        }
    }

    class Navigateur
    {
        public WebBrowser WEBBROWSER = new WebBrowser();
        private String URL = String.Empty;
        private String URL_NUMERO = String.Empty;
        public bool IS_BUSY = false;
        bool Enregistrement = false;

        public Navigateur()
        {
            this.WEBBROWSER.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(URL_TELECHARGEMENT);
            this.WEBBROWSER.ScriptErrorsSuppressed = true;
            this.WEBBROWSER.AllowNavigation = true;
        }

        public void SET_URL(String URL)
        {
            try
            {
                Enregistrement = false;
                this.URL = URL.Split('|')[1];
                this.URL_NUMERO = URL.Split('|')[0];
                // Set before navigating so the main loop does not start another page; reset in the
                // catch because a bad Uri raises no DocumentCompleted.
                IS_BUSY = true;
                WEBBROWSER.Url = new Uri(this.URL);
            }
            catch
            {
                if (Program.ANALYSE_LOG) Console.WriteLine("[ERREUR SET_URL " + URL + " ]");
                IS_BUSY = false;
            }
        }

        void URL_TELECHARGEMENT(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // DocumentCompleted fires once per frame as well as for the main document, frames often
            // first; only the main document's completion is saved, once per navigation.
            if (Enregistrement == false && e.Url == WEBBROWSER.Url)
            {
                if (Program.ANALYSE_LOG) Console.WriteLine("[ TELECHARGEMENT VALIDE DE " + WEBBROWSER.Url.AbsoluteUri + " ]");
                // Output name is "<id>_<number>.dat" next to the exe, the number coming from the
                // job line.
                string FICHIER = Application.StartupPath + "\\" + Program.ID_RECHERCHE + "_" + URL_NUMERO +".dat";

                //Tant qu'il ne peut pas ecrire il continue
                try
                {
                    if (Program.ANALYSE_LOG) Console.WriteLine("[ ENREGISTREMENT DU FICHIER  | " + FICHIER + "| Depuis l'URL : " + WEBBROWSER.Url.AbsoluteUri + " ]");
                    // If the write fails, IS_BUSY stays true and the next DocumentCompleted
                    // retries the write; if none comes, the loop waits forever.
                    File.WriteAllText(FICHIER, WEBBROWSER.DocumentText);
                    Enregistrement = true;
                    IS_BUSY = false;
                }
                catch
                {
                    if (Program.ANALYSE_LOG) Console.WriteLine("[ERREUR FICHIER CONTENU " + FICHIER + " ]");
                }
            }
        }
    }


}
