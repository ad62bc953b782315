// Replacement for the ExiledToolkit helper library (another mod of the same maker, which can't be
// had): the members the plug-in calls, doing their work on the game stand-in. Phrases, the mod
// log, live settings, Harmony patching by name, the game's singletons, agents, language, names and
// notices, the input gate, and the web page plumbing (script install, calls, messages, icons).
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;

namespace ExiledToolkit.Core
{
    /// <summary>The toolkit's version, which a mod's BepInDependency range is checked against.</summary>
    public static class ToolkitVersion
    {
        public const string Current = "0.19.0";
    }
}

namespace ExiledToolkit.Kit
{
    /// <summary>One line in English and Simplified Chinese, with {0} and {1} slots.</summary>
    public sealed record Phrase(string English, string Chinese)
    {
        public string Pick(bool isChinese) => isChinese ? Chinese : English;

        public string Say(bool isChinese, params object[] args) => string.Format(CultureInfo.InvariantCulture, Pick(isChinese), args);
    }

    /// <summary>Writes each line to the BepInEx log and, time-stamped, to BepInEx/&lt;fileName&gt;.</summary>
    public sealed class ModLog(ManualLogSource log, string fileName)
    {
        private readonly string _path = Path.Combine("BepInEx", fileName);

        public void Write(string line)
        {
            log.LogInfo(line);
            lock (_path)
            {
                Directory.CreateDirectory("BepInEx");
                File.AppendAllText(_path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}");
            }
        }
    }

    public static class LiveSettings
    {
        /// <summary>Runs onChange now and whenever any of the entries changes.</summary>
        public static void Watch(Action onChange, params ConfigEntryBase[] entries)
        {
            foreach (var entry in entries) entry.SettingChanged += (_, _) => onChange();
            onChange();
        }
    }

    public static class ModUiSize
    {
        /// <summary>Binds the size of the mod's window, in percent, under [UI] &lt;name&gt;Size.</summary>
        public static ConfigEntry<int> Bind(ConfigFile config, string name, string? section, string? description) =>
            config.Bind(section ?? "UI", name + "Size", 100, new ConfigDescription(
                description ?? $"Size of the {name} window in percent.", new AcceptableValueRange<int>(50, 200)));
    }
}

namespace ExiledToolkit.Game
{
    /// <summary>Patches the game through Harmony, by method names, and says in the log what it hooked or why not.</summary>
    public sealed class PatchKit(Harmony harmony, Action<string> log, int reportsPerFailure)
    {
        private readonly Dictionary<string, int> _failures = [];

        public bool Patch(Type patchClass, Type targetType, string targetMethod, string? pre = null, string? postfix = null,
            string failEffect = "", string notes = "")
        {
            var hook = $"{targetType.Name}.{targetMethod}";
            try
            {
                var target = AccessTools.Method(targetType, targetMethod) ?? throw new MissingMethodException(targetType.FullName, targetMethod);
                harmony.Patch(target, Method(patchClass, pre), Method(patchClass, postfix));
                log($"hooked {hook}");
                return true;
            }
            catch (Exception ex)
            {
                log($"could not hook {hook}: {ex.Message}"
                    + (failEffect.Length > 0 ? $"; without it, not: {failEffect}" : "")
                    + (notes.Length > 0 ? $" ({notes})" : ""));
                return false;
            }
        }

        /// <summary>Logs a failing hook callback, each failure at most reportsPerFailure times.</summary>
        public void Fail(string what, Exception ex)
        {
            var key = what + ex.GetType().FullName;
            _failures[key] = _failures.GetValueOrDefault(key) + 1;
            if (_failures[key] <= reportsPerFailure) log($"{what} failed: {ex}");
        }

        private static HarmonyMethod? Method(Type patchClass, string? name) => name is null ? null
            : new HarmonyMethod(AccessTools.Method(patchClass, name) ?? throw new MissingMethodException(patchClass.FullName, name));
    }

    public static class GameSingleton
    {
        public static T? Existing<T>() where T : class => GameHost.Get<T>();
    }

    public static class AgentTools
    {
        public static T? GetAgentComponent<T>(this BaseAgent agent) where T : class => agent.Components.OfType<T>().FirstOrDefault();
    }

    public static class GameLanguage
    {
        public static bool IsChinese() => GameHost.Language.StartsWith("zh", StringComparison.Ordinal);
    }

    public static class GameNames
    {
        /// <summary>The game's text for a name key in the current language; null when it has none.</summary>
        public static string? Translate(ConfigManager config, string? key) =>
            key is not null && GameHost.Texts.TryGetValue(GameHost.Language, out var texts) && texts.TryGetValue(key, out var text)
                ? NonEmpty(text) : null;

        public static string? NonEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>Shows the player a notice through the game.</summary>
    public static class GameNotice
    {
        public static void Show(string title, string text) => GameHost.Notice(title, text);
    }

    /// <summary>Holds the game's own input while a mod window is open.</summary>
    public static class InputGate
    {
        private static readonly HashSet<string> Open = [];

        public static bool IsHeld => Open.Count > 0;

        public static void Opened(string windowName) => Open.Add(windowName);

        public static void Closed(string windowName) => Open.Remove(windowName);
    }
}

namespace ExiledToolkit.Web
{
    /// <summary>The messages the game's web UI received from its pages under one prefix.</summary>
    public sealed class PageMailbox
    {
        internal readonly ConcurrentQueue<string> Messages = new();

        public bool TryTake(out string message) => Messages.TryDequeue(out message!);
    }

    public static class PageInbox
    {
        public static PageMailbox Listen(string prefix)
        {
            var box = new PageMailbox();
            WebView.Received += message =>
            {
                if (message.StartsWith(prefix, StringComparison.Ordinal)) box.Messages.Enqueue(message);
            };
            return box;
        }
    }

    public static class JsText
    {
        private static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>The text as a JavaScript string literal.</summary>
        public static string Literal(string text) => JsonSerializer.Serialize(text, Options);
    }

    /// <summary>
    /// A page script embedded in a mod, kept installed in the game's web UI, and the calls into
    /// its global object. A call sends the page's words first when the language changed.
    /// </summary>
    public sealed class WebPage(Assembly assembly, string resourceName, string globalName, string noScriptMessage, Action<string> log)
    {
        private const string Bridge = "window.postToGame";
        private const float RetrySeconds = 5f;

        private int _installedIn = -1;
        private float _nextTry;
        private bool? _wordsFor;

        public Func<bool, string>? Words { get; init; }

        public void Install()
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                log($"the page script {resourceName} is missing from {assembly.GetName().Name}");
                return;
            }
            if (!WebView.Evaluate(new StreamReader(stream).ReadToEnd())) return;
            _installedIn = WebView.Generation;
            _wordsFor = null;
            log($"page script {resourceName} installed");
        }

        public void KeepInstalled(float now)
        {
            if (_installedIn == WebView.Generation || now < _nextTry) return;
            _nextTry = now + RetrySeconds;
            Install();
        }

        /// <summary>False when there is no web UI to take the call.</summary>
        public bool Call(string script)
        {
            var isChinese = GameLanguage.IsChinese();
            if (Words is not null && _wordsFor != isChinese)
            {
                if (!WebView.Evaluate(Words(isChinese))) return false;
                _wordsFor = isChinese;
            }
            return WebView.Evaluate($"if({globalName}){globalName}.{script};else {Bridge}({JsText.Literal(noScriptMessage)});");
        }

        public void ForgetWords() => _wordsFor = null;
    }

    public sealed class IconIndex(IReadOnlyDictionary<string, string> urls)
    {
        public int Count => urls.Count;

        public string? Resolve(string? icon) => icon is not null && urls.TryGetValue(icon, out var url) ? url : null;
    }

    public static class WebIcons
    {
        /// <summary>Scans the web UI's icon folder on a worker thread: icon name to the URL a page loads it by, none with no folder.</summary>
        public static Task<(IconIndex? Loaded, string Line)> StartScan() => Task.Run(() =>
        {
            var folder = WebView.IconFolder;
            if (!Directory.Exists(folder)) return (null, $"no icons: the web UI has no folder {folder}");
            var urls = Directory.EnumerateFiles(folder, "*.png")
                .ToDictionary(file => Path.GetFileNameWithoutExtension(file), file => "icons/" + Path.GetFileName(file));
            return ((IconIndex?)new IconIndex(urls), $"{urls.Count} icons found in {folder}");
        });
    }
}
