// Stand-in for the WebView2 Windows Forms control, whose browser engine needs Windows. Only the
// members that MainForm calls, with the package's signatures. It paints the address it was
// navigated to, which is also its Text.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, CoreWebView2ControllerOptions controllerOptions = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(
                    action => BeginInvoke(action),
                    uri => { Text = uri; Invalidate(); });
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor);
        }
    }
}
