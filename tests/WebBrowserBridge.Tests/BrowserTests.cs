/*
 * Drives the bridge the way the host does, sending named messages with Send and checking the
 * reply, the state of the control behind a key, or the messages the bridge sent back to the host.
 * Events on the page side, such as subframe loads, console output, credential requests and
 * new-window requests, are raised by calling the control from Page directly. All tests share one
 * bridge and one message log, so each test uses its own keys and SentFor filters the log by key.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Inventor.IPC.Utility;
using Autodesk.Inventor.WebBrowser;
using Autodesk.Inventor.WebBrowserBridge;
using Xunit;
using WebModule = Autodesk.Inventor.WebBrowser.ModuleInterface;

namespace WebBrowserBridge.Tests
{
    public class BrowserTests : BridgeTests
    {
        /// <summary>
        /// The expected messages below show the title of each page equal to its URL, so
        /// TitleChanged carries A or B.
        /// </summary>
        private const string A = "https://example.com/a";
        private const string B = "https://example.com/b";

        public BrowserTests(BridgeFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void EnvironmentStartsTakesArgumentsAndShutsDownDroppingEveryBrowser()
        {
            // Arguments are cache path, locale, remote debugging port and WebView command line.
            // The first three land in the browser module, and the last is returned by
            // GetWebViewCommandLineArguments until SetWebViewCommandLineArguments replaces it.
            Send("InitializeEnvironment", "/tmp/cache", "de-DE", 9222, "--first");
            Assert.True(WebModule.IsInitialized);
            Assert.Equal(("/tmp/cache", "de-DE", 9222), (WebModule.CachePath, WebModule.Locale, WebModule.RemoteDebuggingPort));
            Assert.Equal("--first", Send("GetWebViewCommandLineArguments")._ReadString());
            Send("SetWebViewCommandLineArguments", "--second");
            Assert.Equal("--second", Send("GetWebViewCommandLineArguments")._ReadString());

            Send("CreateBrowser", "env");
            Send("CreateBrowser", "HomeWpf");
            // The controls are taken before shutdown because Page looks them up by key, and the
            // keys are gone afterwards.
            InvWebBrowserUserControl[] pages = { Page("env"), Page("HomeWpf") };
            Send("ShutdownEnvironment");

            Assert.False(WebModule.IsInitialized);
            // GetKeys replies with one space-separated string, which is empty when no browser is
            // registered.
            Assert.Equal(string.Empty, Send("GetKeys")._ReadString());
            Assert.All(pages, page => Assert.False(page.IsInitialized));
        }

        [Fact]
        public void CreateBrowserPicksTheBrowserByKeyAndDisposeBrowserDropsIt()
        {
            // Each key picks a different setup: HomeWpf and HomeWinForms choose the implementation
            // type, TeamWeb opens new windows in the OS browser, and legacy sets its own
            // JavaScript object name.
            string[] keys = { "HomeWpf", "HomeWinForms", "TeamWeb", "legacy" };
            foreach (string key in keys) Send("CreateBrowser", key);

            Assert.Equal(EWebBrowserImplementationType.wrtWpf, Page("HomeWpf").WebBrowserImplementation);
            Assert.Equal(EWebBrowserImplementationType.wrtWinForms, Page("HomeWinForms").WebBrowserImplementation);
            Assert.True(Page("TeamWeb").IsNewWindowUsingOSDefaultBrowser);
            Assert.Equal("Zalrimex_neutronJavaScriptObject", Page("legacy").JavaScriptObjectName);
            Assert.All(keys, key => Assert.True(Page(key).IsInitialized));
            // The test uses Subset rather than Equal because browsers created by other tests on
            // the shared bridge may still be registered.
            Assert.Subset(Send("GetKeys")._ReadString().Split(' ').ToHashSet(), keys.ToHashSet());

            foreach (string key in keys) Send("DisposeBrowser", key);
            Assert.All(keys, key => Assert.False(Send("IsKeyRegistered", key).ReadBoolean()));
        }

        [Fact]
        public void CreateBrowserIgnoresEmptyAndTakenKeys()
        {
            Send("CreateBrowser", "taken");
            IManagedWebBrowser first = WebBrowsers.Get("taken");
            // A second CreateBrowser on a registered key leaves the first browser in place, and an
            // empty key registers nothing.
            Send("CreateBrowser", "taken");
            Send("CreateBrowser", string.Empty);

            Assert.Same(first, WebBrowsers.Get("taken"));
            Assert.False(Send("IsKeyRegistered", string.Empty).ReadBoolean());
            Send("DisposeBrowser", "taken");
        }

        [Fact]
        public void NavigationSendsThePageEventsToTheHost()
        {
            Send("CreateBrowser", "nav");
            Send("Load", "nav", A);
            Send("Load", "nav", B);
            Send("Back", "nav");
            Send("Forward", "nav");
            Send("Reload", "nav");
            Send("ShowDevTools", "nav");

            // Traced: the first Load has no NavigationStateChanged because neither back nor
            // forward is possible yet. Loading B enables back (True False), Back flips it to False
            // True, and Forward returns it to True False. Reload changes neither address, title
            // nor state, so only the frame start and end are sent. ShowDevTools sends nothing and
            // is checked on the control instead.
            Assert.Equal(new[]
            {
                "FrameLoadStarted nav", $"AddressChanged nav {A}", $"TitleChanged nav {A}", "FrameLoadEnded nav",
                "FrameLoadStarted nav", $"AddressChanged nav {B}", $"TitleChanged nav {B}", "NavigationStateChanged nav True False", "FrameLoadEnded nav",
                "FrameLoadStarted nav", $"AddressChanged nav {A}", $"TitleChanged nav {A}", "NavigationStateChanged nav False True", "FrameLoadEnded nav",
                "FrameLoadStarted nav", $"AddressChanged nav {B}", $"TitleChanged nav {B}", "NavigationStateChanged nav True False", "FrameLoadEnded nav",
                "FrameLoadStarted nav", "FrameLoadEnded nav",
            }, SentFor("nav"));
            Assert.True(Page("nav").DevToolsShown);
        }

        [Fact]
        public void OnlyChangesAndMainFrameLoadsReachTheHost()
        {
            Send("CreateBrowser", "same");
            Send("Load", "same", A);
            // Messages from the first load are skipped. Loading the same URL again sends no
            // AddressChanged or TitleChanged, but back becomes possible, so NavigationStateChanged
            // still appears. The subframe load and Stop add nothing.
            int before = SentFor("same").Length;
            Send("Load", "same", A);
            Page("same").LoadSubframe();
            Send("Stop", "same");

            Assert.Equal(new[] { "FrameLoadStarted same", "NavigationStateChanged same True False", "FrameLoadEnded same" },
                SentFor("same").Skip(before));
        }

        [Fact]
        public void ScriptsRunOnlyInALoadedPageAndPageCallsReachTheHost()
        {
            Send("CreateBrowser", "script");
            // ExecuteJavaScriptAsync answers false before any page is loaded and for a key with no
            // browser, and answers true only after Load.
            Assert.False(Send("ExecuteJavaScriptAsync", "script", "show", "1").ReadBoolean());
            Send("Load", "script", A);
            Assert.True(Send("ExecuteJavaScriptAsync", "script", "show", "1").ReadBoolean());
            Assert.False(Send("ExecuteJavaScriptAsync", "script-unknown", "show", "1").ReadBoolean());

            Send("PushString", "script", "greeting", "hello");
            Assert.Equal("hello", Page("script").PushedStrings["greeting"]);

            // Whatever QueryAnswer holds is the host's reply to a query, and CallQuery hands it
            // back to the page unchanged.
            Fixture.Host.QueryAnswer = "{\"answer\":42}";
            Page("script").CallCommand("open", "{}");
            Assert.Equal("{\"answer\":42}", Page("script").CallQuery("ask", "{\"q\":1}"));
            // Command and Query messages carry the key, the name and the JSON argument, separated
            // by spaces.
            Assert.Equal(new[] { "Command script open {}", "Query script ask {\"q\":1}" },
                SentFor("script").Where(m => m.StartsWith("Command") || m.StartsWith("Query")));
        }

        [Fact]
        public void ConsoleMessagesReachTheHostOnlyWhileEnabled()
        {
            Send("CreateBrowser", "console");
            Send("EnableJavaScriptConsole", "console");
            Page("console").WriteConsoleMessage("hello", "page.js", 3);
            Send("DisableJavaScriptConsole", "console");
            Page("console").WriteConsoleMessage("quiet", "page.js", 4);

            // The format is key, text, source and line. The message written after
            // DisableJavaScriptConsole never reaches the host.
            Assert.Equal(new[] { "JavaScriptConsoleMessage console hello page.js 3" }, SentFor("console"));
        }

        [Fact]
        public void ContextMenuAndVeilsReachTheBrowser()
        {
            Send("CreateBrowser", "look");
            InvWebBrowserUserControl page = Page("look");
            Send("EnableContextMenu", "look", true);
            Send("Veil", "look");
            Send("SetImageVeil", "look", "/images/veil.png");
            Assert.True(page.EnableContextMenu);
            Assert.True(page.Veiled);
            Assert.Equal("/images/veil.png", page.Veil);

            // Unveil clears Veiled. The earlier check shows that SetImageVeil stores the image
            // path in Veil.
            Send("Unveil", "look");
            Assert.False(page.Veiled);
        }

        [Fact]
        public void CredentialRequestsAreContinuedOrCancelledByTheHostsAnswer()
        {
            Send("CreateBrowser", "TeamWeb");
            Send("CreateBrowser", "auth");
            var continued = new AuthCallback();
            var cancelled = new AuthCallback();

            (Fixture.Host.CredentialsOk, Fixture.Host.User, Fixture.Host.Password) = (true, "ann", "secret");
            // On the page side the arguments run URL, proxy flag, host, port, realm, scheme. The
            // host receives them as host, realm, port and proxy flag, for example "vault.example
            // files 443 False". With CredentialsOk true, the callback is continued with the host's
            // user and password, and the call returns true. With CredentialsOk false, the callback
            // is cancelled and the call returns false.
            Assert.True(Page("TeamWeb").RequestAuthCredentials("https://vault.example/", false, "vault.example", 443, "files", "basic", continued));
            Fixture.Host.CredentialsOk = false;
            Assert.False(Page("auth").RequestAuthCredentials("http://proxy.example/", true, "proxy.example", 8080, "corp", "basic", cancelled));

            Assert.Equal("Continue ann secret", continued.Answer);
            Assert.Equal("Cancel", cancelled.Answer);
            Assert.Contains("GetAuthCredentials TeamWeb vault.example files 443 False", Fixture.Messages);
            Assert.Contains("GetAuthCredentials auth proxy.example corp 8080 True", Fixture.Messages);
            Send("DisposeBrowser", "TeamWeb");
        }

        [Fact]
        [System.Runtime.Versioning.UnsupportedOSPlatform("windows")] // the OS browser is xdg-open
        public void TeamWebOpensWebLinksForNewWindowsInTheOsBrowser()
        {
            // A script named xdg-open is put first on PATH. It appends its first argument to the
            // file named opened, so each launch of the OS browser leaves one line there.
            string folder = Directory.CreateTempSubdirectory().FullName;
            string opened = Path.Combine(folder, "opened");
            string xdgOpen = Path.Combine(folder, "xdg-open");
            File.WriteAllText(xdgOpen, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
            File.SetUnixFileMode(xdgOpen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));

            Send("CreateBrowser", "TeamWeb");
            InvWebBrowserUserControl page = Page("TeamWeb");
            // A blank URL, SaveToDisk and CurrentTab return false. The ftp link returns true, yet
            // the final assert shows it never reaches the OS browser. Only the foreground tab and
            // the popup are opened.
            Assert.False(page.RequestNewWindow(" ", WindowOpenDisposition.NewWindow));
            Assert.True(page.RequestNewWindow("ftp://example.com/file", WindowOpenDisposition.NewWindow));
            Assert.False(page.RequestNewWindow("https://example.com/report.pdf", WindowOpenDisposition.SaveToDisk));
            Assert.False(page.RequestNewWindow("https://example.com/here", WindowOpenDisposition.CurrentTab));
            Assert.True(page.RequestNewWindow("https://example.com/tab", WindowOpenDisposition.NewForegroundTab));
            Assert.True(page.RequestNewWindow("http://example.com/popup", WindowOpenDisposition.NewPopup));
            Send("DisposeBrowser", "TeamWeb");

            // The file may be written after the calls return, so it is polled every 100 ms for up
            // to 100 tries, about 10 seconds, until it has two lines. The lines are then sorted
            // because their order is not fixed.
            for (int i = 0; i < 100 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 2); i++) Thread.Sleep(100);
            Assert.Equal(new[] { "http://example.com/popup", "https://example.com/tab" }, File.ReadAllLines(opened).Order());
        }

        [Fact]
        public void ErrorsOfTheBrowserModuleReachTheHostLog()
        {
            Send("CreateBrowser", "errors");
            // For a string that is not a URL, no event reaches the host for the key. Instead, a
            // WriteCERLog message quoting the string is sent.
            Send("Load", "errors", "not a url");

            Assert.Empty(SentFor("errors"));
            Assert.Contains(Fixture.Messages, m => m.StartsWith("WriteCERLog") && m.Contains("\"not a url\""));
        }
    }
}
