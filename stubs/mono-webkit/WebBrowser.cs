// Stand-in browser engine, not a real one: Mono's WebBrowser control loads it when
// MONO_BROWSER_ENGINE=webkit. It fetches pages and keeps their HTML; no rendering, no scripts.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser
    {
        private Control HOTE;
        private IDocument DOCUMENT;
        private readonly INavigation NAVIGATION;

        public WebBrowser()
        {
            NAVIGATION = Membres.Creer<INavigation>(new Dictionary<string, Func<object[], object>>
            {
                { "Go", args => args[0] is string url ? ALLER(url) : throw new NotSupportedException("Go") }
            });
        }

        /// <summary>
        /// Width and height are ignored and nothing is drawn into the handle's window, unlike a
        /// real engine, which embeds its view there; the call only keeps the control, whose
        /// BeginInvoke later raises the load events, and always reports success.
        /// </summary>
        public bool Load(IntPtr handle, int width, int height)
        {
            HOTE = Control.FromHandle(handle);
            return true;
        }

        public INavigation Navigation { get { return NAVIGATION; } }

        public IDocument Document { get { return DOCUMENT; } }

        // Fetches the page and its frames now (a failure of the page throws to the caller), then raises
        // the load events from the message loop, as an engine does: each frame finishes first, while
        // the page's text is read only up to that frame's tag.
        private object ALLER(string url)
        {
            string html;
            string lu = null;
            // Each frame's address, keyed by where its tag ends in the page.
            List<KeyValuePair<int, string>> cadres = new List<KeyValuePair<int, string>>();
            using (WebClient client = new WebClient())
            {
                html = client.DownloadString(url);
                foreach (Match balise in Regex.Matches(html, "<i?frame\\s[^>]*?src=[\"']?([^\"' >]+)[^>]*>", RegexOptions.IgnoreCase))
                {
                    string cadre = new Uri(new Uri(url), balise.Groups[1].Value).AbsoluteUri;
                    try { client.DownloadString(cadre); }
                    catch (WebException) { }
                    cadres.Add(new KeyValuePair<int, string>(balise.Index + balise.Length, cadre));
                }
            }
            IElement element = Membres.Creer<IElement>(new Dictionary<string, Func<object[], object>> { { "get_OuterHTML", args => lu } });
            HOTE.BeginInvoke((MethodInvoker)delegate
            {
                DOCUMENT = Membres.Creer<IDocument>(new Dictionary<string, Func<object[], object>>
                {
                    { "get_Url", args => url },
                    { "get_DocumentElement", args => element }
                });
                LoadStarted?.Invoke(this, new LoadStartedEventArgs(url, null));
                LoadCommited?.Invoke(this, new LoadCommitedEventArgs(url));
                foreach (KeyValuePair<int, string> cadre in cadres)
                {
                    lu = html.Substring(0, cadre.Key);
                    LoadFinished?.Invoke(this, new LoadFinishedEventArgs(cadre.Value));
                }
                lu = html;
                LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
            });
            return null;
        }

        public void Shutdown() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Activate() { }
        public void Deactivate() { }
        public void Resize(int width, int height) { }
        /// <summary>
        /// Rendering given content and running scripts throw NotSupportedException here, where a
        /// real engine displays the content or runs the script.
        /// </summary>
        public void Render(byte[] data) { throw new NotSupportedException(); }
        public void Render(string html) { throw new NotSupportedException(); }
        public void Render(string html, string uri, string contentType) { throw new NotSupportedException(); }
        public void ExecuteScript(string script) { throw new NotSupportedException(); }
        public bool Initialized { get { return HOTE != null; } }
        public IWindow Window { get { throw new NotSupportedException(); } }
        public bool Offline { get; set; }

#pragma warning disable 67
        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;
#pragma warning restore 67
    }

    // Answers the named members of a large DOM interface; every other member throws NotSupportedException.
    class Membres : RealProxy
    {
        private Dictionary<string, Func<object[], object>> REPONSES;

        private Membres(Type type, Dictionary<string, Func<object[], object>> reponses) : base(type)
        {
            REPONSES = reponses;
        }

        public static T Creer<T>(Dictionary<string, Func<object[], object>> reponses)
        {
            return (T)new Membres(typeof(T), reponses).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage appel = (IMethodCallMessage)msg;
            try
            {
                if (!REPONSES.ContainsKey(appel.MethodName))
                    throw new NotSupportedException(appel.MethodName);
                return new ReturnMessage(REPONSES[appel.MethodName](appel.Args), null, 0, appel.LogicalCallContext, appel);
            }
            catch (System.Exception e)
            {
                return new ReturnMessage(e, appel);
            }
        }
    }
}
