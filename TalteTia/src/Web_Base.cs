using System;
using System.IO;
using System.Windows.Forms;

namespace TalteTia
{
    // A setup page: a page file shown in the window's WebBrowser, titled MyTitle, and the handlers of its events.
    class Web_Base
    {
        protected string MyTitle;
        protected Global global = Global.getInstance();
        protected WebBrowser webBrowser1;

        public Web_Base(ref WebBrowser web)
        {
            webBrowser1 = web;
            // Never unsubscribed, so every page object stays attached. IsShown limits each one to
            // the document whose title is its MyTitle.
            webBrowser1.DocumentCompleted += DocumentCompleted;
        }

        private bool IsShown
        {
            // MyTitle has to equal the page file's <title> text, or none of that page's handlers
            // run.
            get { return webBrowser1.DocumentTitle == MyTitle; }
        }

        private void DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (IsShown)
            {
                foreach (HtmlElement link in webBrowser1.Document.Links)
                {
                    // A new load brings new link elements, so the handlers are attached again on
                    // every completed document.
                    link.Click += (element, args) => OnLinkClicked(element, args);
                }
                OnDocumentCompleted(sender, e);
            }
        }

        // Hands a state of the activator to the page while it is shown.
        public void Update(WIFI_STATE state)
        {
            if (IsShown)
            {
                OnUpdate(state);
            }
        }

        protected virtual void OnUpdate(WIFI_STATE state)
        {
        }

        protected virtual void OnDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
        }

        // sender: the clicked link element
        protected virtual void OnLinkClicked(object sender, EventArgs e)
        {
        }

        // Loads a page file shipped in html/ beside the program.
        public void ChangeURL(string file)
        {
            // Resolved against the program's directory, not the current directory.
            webBrowser1.Navigate(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "html", file)));
        }
    }
}
