/*
 * Stand-in for Vuplex's web view, which can't be had here. It runs no page: each script it is
 * given is kept for the host to read, and a message from the page is what the host passes to
 * HandleMessageEmitted; what the game would get of it is kept too.
 */
using System.Runtime.CompilerServices;
using Vuplex.WebView.Internal;

namespace Vuplex.WebView
{
    public class CanvasWebViewPrefab
    {
        public BaseWebView WebView { get; } = new();
    }
}

namespace Vuplex.WebView.Internal
{
    public class BaseWebView
    {
        /// <summary>Every script the view was given, in order.</summary>
        public List<string> Scripts { get; } = new();

        /// <summary>The page's messages that reached the game.</summary>
        public List<string> GameReceived { get; } = new();

        /// <summary>A message from the page.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleMessageEmitted(string serializedMessage) => GameReceived.Add(serializedMessage);

        public void ExecuteJavaScript(string javaScript, Action<string> callback)
        {
            Scripts.Add(javaScript);
            callback?.Invoke("");
        }
    }
}
