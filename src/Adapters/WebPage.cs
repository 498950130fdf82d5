/*
 * Runs JavaScript in the game's web UI view. KeepInstalled probes for the page handle at most
 * every two seconds, and the page posts a noscript message when it is missing. Install then sends
 * the embedded script, which is read once and cached. Labels and Game call the handle's methods
 * only if it exists, and every call becomes a no-op returning false while no view is found.
 */
using System;
using System.IO;
using GameCore.HotUpdate.ReduxUI;

namespace ExactNumbers.Adapters;

internal sealed class WebPage
{
    private const float CheckSeconds = 2;
    private const string ScriptResource = "ExactNumbers.page.js";
    private const string Handle = "window.__slexactnumbers";
    private const string NoScriptReply =
        "window.vuplex&&window.vuplex.postMessage('slmod|exactnumbers|noscript')";

    private readonly Action<string> _log;
    private string _script;
    private float _nextCheckAt;
    private bool _hasReportedRunFailure;

    public WebPage(Action<string> log) => _log = log;

    public void KeepInstalled(float now)
    {
        // Throttle: a check at now=5 sets the next one at 7, so calls before 7 return.
        if (now < _nextCheckAt) return;
        _nextCheckAt = now + CheckSeconds;
        // Because of ||, the reply is posted only when the handle is falsy, such as after a page
        // reload.
        Run($"{Handle}||{NoScriptReply}");
    }

    public void Install()
    {
        if (Run(Script())) _log("page script sent to the web UI");
    }

    public void Labels(string json) => Call($"setLabels({json})");
    public void Game(string json) => Call($"takeGame({json})");

    /// <summary>
    /// The &amp;&amp; guard makes calls before installation do nothing in the page.
    /// </summary>
    private void Call(string call) => Run($"{Handle}&&{Handle}.{call}");

    private bool Run(string javaScript)
    {
        var view = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.canvasWebViewPrefab?.WebView;
        if (view == null) return false;
        try
        {
            view.ExecuteJavaScript(javaScript, null);
            return true;
        }
        catch (Exception ex)
        {
            // Logs only the first failure, and returns false each time.
            if (!_hasReportedRunFailure)
                _log($"could not run script in the web UI (reported once): {ex.Message}");
            _hasReportedRunFailure = true;
            return false;
        }
    }

    private string Script()
    {
        if (_script != null) return _script;
        // A missing resource throws out of Install, since Script runs before Run's try.
        using (var stream = typeof(WebPage).Assembly.GetManifestResourceStream(ScriptResource)
                            ?? throw new InvalidOperationException($"{ScriptResource} is not embedded"))
        using (var reader = new StreamReader(stream))
            return _script = reader.ReadToEnd();
    }
}
