// Stand-in for the WebView2 browser engine's Core types, which need Windows. Only the members that
// MainForm calls, with the package's signatures. There is no page: each line on standard input is
// one web message from the page, and each message posted to the page is one line on standard output.
using System;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
    }

    public class CoreWebView2ControllerOptions
    {
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson)
        {
            WebMessageAsJson = webMessageAsJson;
        }

        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2
    {
        private readonly Action<Action> post;
        private readonly Action<string> navigated;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // post runs an action on the control's UI thread; navigated shows the address.
        internal CoreWebView2(Action<Action> post, Action<string> navigated)
        {
            this.post = post;
            this.navigated = navigated;
            Thread reader = new Thread(ReadMessages);
            reader.IsBackground = true;
            reader.Start(Console.In);
        }

        public void Navigate(string uri)
        {
            navigated(uri);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        private void ReadMessages(object input)
        {
            string line;
            while ((line = ((System.IO.TextReader)input).ReadLine()) != null)
            {
                string message = line;
                post(delegate
                {
                    EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = WebMessageReceived;
                    if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs(message));
                });
            }
        }
    }
}
