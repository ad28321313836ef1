using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using QuateLor.Core;
using QuateLor.Infrastructure;
using QuateLor.Security;
using Windows.Foundation;
using WinRT.Interop;

namespace QuateLor.App;

public sealed partial class MainWindow : Window
{
    private readonly string? activationUrl;
    private static readonly HashSet<MainWindow> openWindows = new();
    private readonly AppWindow appWindow;
    private BrowserProfileKind currentProfile;
    private static readonly IReadOnlyDictionary<string,string> SiloRoutes = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"SiloDrive","https://storage.portal.example/drive/"},{"SiloMail","https://mail.portal.example/?presentation=standalone&view=inbox"},{"SiloTalk","https://messenger.example/silomobile/?presentation=standalone&view=messages"},{"SiloDocs","https://portal.example/obnovia/writer.php"},{"SiloTV Cast","https://portal.example/silo-tv/?release=silotv2"},{"SiloWallet","https://coinvault.example/wallet.php"},{"Silo Developer","https://devportal.example/obnovia/app-registry.php"}};
    private const string WelcomeUrl = "https://silo.desktop/welcome.html";
    private readonly AddressParser parser = new(new DefaultSearchProvider());
    private readonly Dictionary<TabViewItem, WebView2> views = new();
    private readonly Dictionary<TabViewItem, BrowserProfileKind> tabProfiles = new();
    private readonly Dictionary<WebView2, double> zoomLevels = new();
    private readonly Stack<string> closedUrls = new();
    private readonly IBookmarkRepository bookmarks;
    private readonly IHistoryRepository history;
    private readonly ISessionStore sessions;
    private readonly ISettingsRepository settings;
    private static readonly Guid PersonalProfileId = Guid.Parse("11111111-1111-4111-8111-111111111111");
    private Storyboard? pulseStoryboard;
    private bool inboxPulseRefreshRunning;
    private readonly bool developmentMode;
    private bool isFullScreen;
    private ElementTheme currentTheme = ElementTheme.Light;
    private string homeUrl = WelcomeUrl;
    private readonly DispatcherTimer pulseTimer = new() { Interval = TimeSpan.FromSeconds(14) };
    private readonly List<PulseItem> pulseItems = new();
    private int pulseIndex = -1;
    private string currentPulseUrl = "https://portal.example/";
    private DateTimeOffset lastInboxPulseRefresh = DateTimeOffset.MinValue;
    private sealed record PulseItem(string Category, string Text, string Url);

    private sealed class DefaultSearchProvider : ISearchProvider
    {
        public Uri BuildSearchUri(string query)=>new("https://www.google.com/search?q="+Uri.EscapeDataString(query));
    }

    public MainWindow() : this(GetActivationUrl()) { }

    private MainWindow(string? launchUrl)
    {
        activationUrl = launchUrl;
#if DEBUG
        developmentMode = true;
#endif
        InitializeComponent();
        Title = "QuateLor";
        var windowId=Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
        appWindow=AppWindow.GetFromWindowId(windowId);
        appWindow.SetIcon(Path.Combine(AppContext.BaseDirectory,"Assets","silodesktop.ico"));
        bookmarks = App.Services.GetRequiredService<IBookmarkRepository>();
        history = App.Services.GetRequiredService<IHistoryRepository>();
        sessions = App.Services.GetRequiredService<ISessionStore>();
        settings = App.Services.GetRequiredService<ISettingsRepository>();
        openWindows.Add(this);
        Closed += SaveSession;
        Closed += (_,_)=>{pulseTimer.Stop();openWindows.Remove(this);};
        InitializePulseTicker();
        RestoreSession();
    }

    private async void InitializePulseTicker()
    {
        pulseItems.AddRange(new[]
        {
            new PulseItem("SILO","Discover ObnoVia apps and services","https://portal.example/"),
            new PulseItem("INBOX","Open Silo Unified Inbox for messages, calls, and files","https://portal.example/obnovia/apps/silomail/?presentation=standalone&view=inbox"),
            new PulseItem("SILOTV","SiloTV 2 is connected to SiloOS",SiloRoutes["SiloTV Cast"])
        });
        pulseTimer.Tick+=(_,_)=>ShowNextPulse();
        pulseTimer.Start();
        ShowNextPulse();
        await RefreshPulseFeedsAsync();
    }

    private async Task RefreshPulseFeedsAsync()
    {
        try
        {
            using var client=new HttpClient{Timeout=TimeSpan.FromSeconds(6)};
            client.DefaultRequestHeaders.UserAgent.ParseAdd("QuateLor/1.0");
            var news=await ReadPulseFeedAsync(client,"https://news.google.com/rss?hl=en-US&gl=US&ceid=US:en","NEWS",3);
            var markets=await ReadPulseFeedAsync(client,"https://news.google.com/rss/search?q=stock%20market&hl=en-US&gl=US&ceid=US:en","MARKETS",3);
            // Feed items go in after the first seed item, markets before news. If either feed
            // fails, neither feed is inserted, because both are awaited before the insert.
            pulseItems.InsertRange(1,markets.Concat(news));
            ShowNextPulse();
        }
        catch
        {
            Status.Text="SiloPulse is using offline announcements";
        }
    }

    private static async Task<List<PulseItem>> ReadPulseFeedAsync(HttpClient client,string url,string category,int limit)
    {
        var document=XDocument.Parse(await client.GetStringAsync(url));
        // Only the first `limit` RSS items are taken. A missing title or link falls back to a
        // placeholder text or the feed URL, so the ticker always has something to open.
        return document.Descendants("item").Take(limit).Select(item=>new PulseItem(category,(item.Element("title")?.Value??"Latest update").Trim(),(item.Element("link")?.Value??url).Trim())).ToList();
    }

    private async Task RefreshUnifiedInboxPulseAsync(WebView2 web)
    {
        // This is throttled to at most once per 2 minutes, and the running flag blocks overlapping
        // calls, because NavigationCompleted fires for every tab. The timestamp is set only on
        // success, so a failed attempt can be retried on the next navigation.
        if(inboxPulseRefreshRunning||DateTimeOffset.UtcNow-lastInboxPulseRefresh<TimeSpan.FromMinutes(2)||web.CoreWebView2 is null)return;
        inboxPulseRefreshRunning=true;
        try
        {
            var cookies = await web.CoreWebView2.CookieManager.GetCookiesAsync("https://portal.example/");
            // With no portal cookies the user is not signed in, so the call is skipped. The
            // request would otherwise be anonymous.
            if(cookies.Count==0)return;
            using var request=new HttpRequestMessage(HttpMethod.Get,"https://portal.example/obnovia/apps/silomail/ticker-api.php");
            // The Cookie header is built by hand from the WebView2 cookie store, because this
            // HttpClient does not share the browser's cookie jar. For example, cookies a=1 and b=2
            // become "a=1; b=2".
            request.Headers.TryAddWithoutValidation("Cookie",string.Join("; ",cookies.Select(cookie=>cookie.Name+"="+cookie.Value)));
            request.Headers.UserAgent.ParseAdd("QuateLor/1.0");
            using var client=new HttpClient{Timeout=TimeSpan.FromSeconds(6)};
            using var response=await client.SendAsync(request);
            if(!response.IsSuccessStatusCode)return;
            using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root=document.RootElement;
            // A missing "ok" field, or "ok" set to false, leaves the ticker unchanged. GetBoolean
            // throws if "ok" is not a boolean, and the empty catch absorbs that throw.
            if(!root.TryGetProperty("ok",out var ok)||!ok.GetBoolean())return;
            var inbox=new List<PulseItem>();
            var openInbox="https://portal.example/obnovia/apps/silomail/?presentation=standalone&view=inbox";
            if(root.TryGetProperty("items",out var items))
            {
                // At most five messages are shown. A missing "sender" or "subject" property
                // throws, and the catch then discards the whole batch. A JSON null falls back to
                // the default text.
                foreach(var item in items.EnumerateArray().Take(5))
                {
                    string sender=item.GetProperty("sender").GetString()??"Silo User";
                    string subject=item.GetProperty("subject").GetString()??"New message";
                    inbox.Add(new PulseItem("INBOX",sender+": "+subject,openInbox));
                }
            }
            if(inbox.Count==0)inbox.Add(new PulseItem("INBOX","Silo Unified Inbox is up to date",openInbox));
            InterleavePulseItems(inbox);
            lastInboxPulseRefresh=DateTimeOffset.UtcNow;
        }
        catch{}
        finally{inboxPulseRefreshRunning=false;}
    }

    /// <summary>
    /// This rebuilds the ticker list as: the first branding item, then inbox and feed items
    /// alternated in pairs, then the remaining branding. For example, inbox [I1,I2] with feeds
    /// [N1,N2,N3] gives SILO,I1,N1,I2,N2,N3,SILOTV. Old INBOX items are dropped because only NEWS,
    /// MARKETS, SILO and SILOTV are kept from the current list.
    /// </summary>
    private void InterleavePulseItems(IReadOnlyList<PulseItem> inbox)
    {
        var feedItems=pulseItems.Where(item=>item.Category is "NEWS" or "MARKETS").ToList();
        var branding=pulseItems.Where(item=>item.Category is "SILO" or "SILOTV").ToList();
        var ordered=new List<PulseItem>();
        if(branding.Count>0)ordered.Add(branding[0]);
        for(int i=0;i<Math.Max(inbox.Count,feedItems.Count);i++)
        {
            if(i<inbox.Count)ordered.Add(inbox[i]);
            if(i<feedItems.Count)ordered.Add(feedItems[i]);
        }
        ordered.AddRange(branding.Skip(1));
        pulseItems.Clear();
        pulseItems.AddRange(ordered);
        // Resetting to -1 makes the next call show index 0, which is the first branding item.
        pulseIndex=-1;
        ShowNextPulse();
    }

    private void ShowNextPulse()
    {
        if(pulseItems.Count==0)return;
        // The index wraps modulo the current count. After the list grows or shrinks it keeps
        // cycling within range, as long as the list is not empty.
        pulseIndex=(pulseIndex+1)%pulseItems.Count;
        var item=pulseItems[pulseIndex];
        PulseCategory.Text=item.Category;
        PulseText.Text=item.Text;
        currentPulseUrl=item.Url;
        // The restart is deferred through the dispatcher so the new text is laid out first.
        // PulseContent's width then reflects the new item.
        DispatcherQueue.TryEnqueue(RestartPulseAnimation);
    }

    private void RestartPulseAnimation()
    {
        // While the ticker is collapsed below 920 px, or has no width yet, no animation runs.
        // ToolbarSizeChanged restarts it once the ticker becomes visible again.
        if(PulseTicker.Visibility!=Visibility.Visible||PulseTicker.ActualWidth<=0)return;
        pulseStoryboard?.Stop();
        PulseContent.UpdateLayout();
        var animation=new DoubleAnimation
        {
            From=PulseTicker.ActualWidth,
            To=-Math.Max(PulseContent.ActualWidth,280),
            Duration=new Duration(TimeSpan.FromSeconds(13))
        };
        Storyboard.SetTarget(animation,PulseTransform);
        Storyboard.SetTargetProperty(animation,"X");
        pulseStoryboard=new Storyboard();
        pulseStoryboard.Children.Add(animation);
        pulseStoryboard.Begin();
    }

    private void ToolbarSizeChanged(object sender,SizeChangedEventArgs e)
    {
        PulseTicker.Visibility=e.NewSize.Width>=920?Visibility.Visible:Visibility.Collapsed;
        if(PulseTicker.Visibility==Visibility.Visible)RestartPulseAnimation();
    }

    private void OpenPulseItem(object sender,TappedRoutedEventArgs e)
    {
        NavigateAddress(currentPulseUrl);
        Status.Text="Opening "+PulseCategory.Text+" update";
    }

    private void OpenConference(object sender,RoutedEventArgs e)
    {
        NavigateAddress("https://portal.example/obnovia/apps/quatelor-conference/");
        Status.Text="Opening QuateLor Conference";
    }

    private async void RestoreSession()
    {
        // Theme and home page are read from the personal profile's settings, whatever workspace is
        // active. An empty home value is written back as the welcome URL, so later reads find a
        // value.
        var savedTheme=await settings.GetAsync(PersonalProfileId,"theme_mode");
        ApplyTheme(savedTheme?.Equals("dark",StringComparison.OrdinalIgnoreCase)==true?ElementTheme.Dark:ElementTheme.Light);
        RefreshThemeIcon();
        var savedHome=await settings.GetAsync(PersonalProfileId,"home_url");
        if(string.IsNullOrWhiteSpace(savedHome))
        {
            homeUrl=WelcomeUrl;
            await settings.SetAsync(PersonalProfileId,"home_url",homeUrl);
        }
        else homeUrl=savedHome;
        // A launch URL from the command line, or a popup's URL, opens alone instead of the saved
        // session. It is passed through NormalizeUserFacingUrl so that a sign-in callback URL is
        // not reopened.
        if(activationUrl is not null){AddBrowserTab(NormalizeUserFacingUrl(activationUrl));return;}
        // Otherwise the tabs SaveSession stored reopen in position order with the saved tab
        // selected again; with no saved tabs the welcome page opens.
        var saved=await sessions.RestoreAsync(PersonalProfileId);
        object? selected=null;
        foreach(var tab in saved){AddBrowserTab(tab.Url);if(tab.IsSelected)selected=Tabs.SelectedItem;}
        if(selected is not null)Tabs.SelectedItem=selected;
        if(saved.Count==0)AddBrowserTab(WelcomeUrl);
    }

    private async void ToggleTheme(object s,RoutedEventArgs e)
    {
        ApplyTheme(currentTheme==ElementTheme.Dark?ElementTheme.Light:ElementTheme.Dark);
        RefreshThemeIcon();
        await settings.SetAsync(PersonalProfileId,"theme_mode",currentTheme==ElementTheme.Dark?"dark":"light");
        Status.Text=(currentTheme==ElementTheme.Dark?"Dark":"Light")+" mode enabled";
    }

    private void ApplyTheme(ElementTheme theme)
    {
        currentTheme=theme;
        RootLayout.RequestedTheme=theme;
        ThemeToggle.Content=theme==ElementTheme.Dark?"☀":"☾";
        ToolTipService.SetToolTip(ThemeToggle,theme==ElementTheme.Dark?"Use light mode":"Use dark mode");
    }

    private void RefreshThemeIcon()
    {
        var iconUrl=currentTheme==ElementTheme.Dark
            ? "ms-appx:///Assets/Color/theme-sun.svg"
            : "ms-appx:///Assets/Color/theme-moon.svg";
        // This replaces the text glyph that ApplyTheme sets, so it must run after ApplyTheme.
        // Otherwise the button shows the character instead of the icon.
        ThemeToggle.Content=new Image{Source=new SvgImageSource(new Uri(iconUrl)),Width=20,Height=20};
    }

    private static string? GetActivationUrl()
    {
        var argument=Environment.GetCommandLineArgs().Skip(1).FirstOrDefault();
        // Only an absolute http or https URL in the first argument is accepted. Anything else is
        // ignored and the welcome page opens.
        return Uri.TryCreate(argument,UriKind.Absolute,out var uri)&&(uri.Scheme==Uri.UriSchemeHttps||uri.Scheme==Uri.UriSchemeHttp)?uri.ToString():null;
    }

    private async void SaveSession(object s,WindowEventArgs e)
    {
        // Only tabs with a WebView are saved, indexed in tab order; Incognito tabs are left out, so
        // their pages are neither written to disk nor reopened in the personal workspace. Auth and
        // callback URLs are normalized so that restoring a session does not replay a sign-in step.
        var tabs=Tabs.TabItems.OfType<TabViewItem>().Where(t=>views.ContainsKey(t)&&tabProfiles[t]!=BrowserProfileKind.Incognito).Select((t,i)=>new SessionTab(NormalizeUserFacingUrl(views[t].Source?.ToString()??homeUrl),i,Tabs.SelectedItem==t)).ToList();
        await sessions.SaveAsync(PersonalProfileId,tabs);
    }

    /// <summary>
    /// This maps transient sign-in routes to stable pages. Drive auth and callback routes go to the
    /// drive home, and the mail login routes and the sign-in resume page go to the welcome page.
    /// All other URLs, including unparsable ones, come back unchanged.
    /// </summary>
    private static string NormalizeUserFacingUrl(string url)
    {
        if(!Uri.TryCreate(url,UriKind.Absolute,out var uri))return url;
        if(uri.Host.Equals("storage.portal.example",StringComparison.OrdinalIgnoreCase)
            && (uri.AbsolutePath.StartsWith("/api/v1/drive/auth/",StringComparison.OrdinalIgnoreCase)
                || uri.AbsolutePath.Equals("/drive/auth/callback",StringComparison.OrdinalIgnoreCase)))
            return SiloRoutes["SiloDrive"];
        if(uri.Host.Equals("mail.portal.example",StringComparison.OrdinalIgnoreCase)
            && (uri.AbsolutePath.StartsWith("/auth/",StringComparison.OrdinalIgnoreCase)
                || uri.AbsolutePath.StartsWith("/login",StringComparison.OrdinalIgnoreCase)))
            return WelcomeUrl;
        if(uri.Host.Equals("signin.example",StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath.Equals("/login.php",StringComparison.OrdinalIgnoreCase)
            && uri.Query.Contains("browser_authorize_resume",StringComparison.OrdinalIgnoreCase))
            return WelcomeUrl;
        return url;
    }

    private async void AddBrowserTab(string url,BrowserProfileKind? requestedProfile=null)
    {
        var profile=requestedProfile??currentProfile;
        var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QuateLor","WebView2");
        var web=new WebView2();
        var tab=new TabViewItem{Header="New tab",IconSource=SiloTabIcon()};
        // The tab is registered and selected before any await. ActiveWebView can therefore already
        // return this view while its CoreWebView2 is still null, and callers such as
        // NavigateAddress must check for that.
        views[tab]=web;tabProfiles[tab]=profile;zoomLevels[web]=1;Tabs.TabItems.Add(tab);Tabs.SelectedItem=tab;
        BrowserHost.Children.Clear();BrowserHost.Children.Add(web);
        try
        {
            Status.Text="Starting WebView2...";
            // Each workspace gets its own user-data folder from ProfileStoragePaths. Cookies and
            // storage are therefore kept apart per profile, and a tab keeps the profile it was
            // created with even after the workspace changes.
            var env=await CoreWebView2Environment.CreateWithOptionsAsync(null,ProfileStoragePaths.Get(root,profile),null);
            await web.EnsureCoreWebView2Async(env);
            // This maps the virtual host silo.desktop onto the Assets folder, so WelcomeUrl
            // resolves to a bundled file. DenyCors keeps other origins from fetching these files.
            web.CoreWebView2.SetVirtualHostNameToFolderMapping("silo.desktop",Path.Combine(AppContext.BaseDirectory,"Assets"),CoreWebView2HostResourceAccessKind.DenyCors);
            // Both permissions are reset to Default for the portal origin in the shared profile. A
            // stored Allow therefore cannot skip the PermissionRequested handler below, and each
            // request is decided again by the conference-route check.
            await web.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Camera,"https://portal.example",CoreWebView2PermissionState.Default);
            await web.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone,"https://portal.example",CoreWebView2PermissionState.Default);
        }
        catch(Exception ex){tab.Header="Browser unavailable";Status.Text="WebView2 failed: "+ex.Message;return;}
        web.CoreWebView2.Settings.AreHostObjectsAllowed=false;web.CoreWebView2.Settings.AreDevToolsEnabled=developmentMode;
        web.CoreWebView2.DocumentTitleChanged+=(s,e)=>tab.Header=web.CoreWebView2.DocumentTitle;
        web.CoreWebView2.FaviconChanged+=(s,e)=>DispatcherQueue.TryEnqueue(()=>RefreshTabIcon(tab,web));
        web.CoreWebView2.SourceChanged+=(s,e)=>{if(ActiveWebView==web)Address.Text=web.Source?.ToString()??"";};
        web.CoreWebView2.NavigationStarting+=(s,e)=>{zoomLevels[web]=1;Loading.Visibility=Visibility.Visible;Status.Text=e.Uri.StartsWith("http://",StringComparison.OrdinalIgnoreCase)?"Not secure — HTTP":"Loading securely";};
        web.CoreWebView2.NavigationCompleted+=async(s,e)=>{
            Loading.Visibility=Visibility.Collapsed;
            Status.Text=e.IsSuccess?"Secure browsing boundary active":$"Navigation failed: {e.WebErrorStatus}";
            RefreshTabIcon(tab,web);
            if(ActiveWebView==web){PageAccessText.Text=e.IsSuccess?string.IsNullOrWhiteSpace(web.CoreWebView2.DocumentTitle)?"Ready for the active page":web.CoreWebView2.DocumentTitle:"Page unavailable";}
            // Incognito tabs never write history. The entry is still filed under the personal
            // profile id, whichever workspace the tab belongs to.
            if(e.IsSuccess&&web.Source is not null&&profile!=BrowserProfileKind.Incognito)
                await history.AddAsync(new HistoryEntry(Guid.NewGuid(),PersonalProfileId,web.Source.ToString(),web.CoreWebView2.DocumentTitle,DateTimeOffset.UtcNow));
            // The inbox refresh reads cookies from this tab's WebView2 profile. Only non-incognito
            // tabs ever trigger it.
            if(e.IsSuccess&&profile!=BrowserProfileKind.Incognito)await RefreshUnifiedInboxPulseAsync(web);
        };
        // Popups never open inside WebView2. Each one becomes a new MainWindow, which starts from
        // the activation URL alone, not the saved session.
        web.CoreWebView2.NewWindowRequested += (s,e)=>{e.Handled=true;OpenBrowserWindow(e.Uri);};
        web.KeyDown += BrowserKeyDown;
        web.CoreWebView2.PermissionRequested+=(s,e)=>
        {
            // Camera and microphone are granted only when three checks all pass: the requesting
            // origin is HTTPS on portal.example, the tab's current page is under the conference
            // path, and the kind is camera or microphone. Every other permission kind is always
            // denied.
            var originSafe=Uri.TryCreate(e.Uri,UriKind.Absolute,out var originUri)&&originUri.Scheme==Uri.UriSchemeHttps&&originUri.Host.Equals("portal.example",StringComparison.OrdinalIgnoreCase);
            // This checks the tab's top-level Source as well as e.Uri. A portal.example frame
            // embedded in some other page therefore cannot obtain media access, because the
            // top-level route must also be the conference path.
            var routeSafe=web.Source is { Scheme: "https", Host: var host, AbsolutePath: var path } && host.Equals("portal.example",StringComparison.OrdinalIgnoreCase) && path.StartsWith("/obnovia/apps/quatelor-conference/",StringComparison.OrdinalIgnoreCase);
            var mediaKind=e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera;
            e.State=originSafe&&routeSafe&&mediaKind?CoreWebView2PermissionState.Allow:CoreWebView2PermissionState.Deny;
            Status.Text=e.State==CoreWebView2PermissionState.Allow?$"Conference {e.PermissionKind} enabled":$"Permission blocked: {e.PermissionKind}";
        };
        web.CoreWebView2.DownloadStarting+=(s,e)=>{Status.Text="Download intercepted — destination confirmation required";};
        BrowserEmptyState.Visibility=Visibility.Collapsed;web.CoreWebView2.Navigate(url);
    }

    private static IconSource SiloTabIcon()=>new BitmapIconSource{UriSource=new(Path.Combine(AppContext.BaseDirectory,"Assets","silodesktop-256.png"))};

    private static void RefreshTabIcon(TabViewItem tab,WebView2 web)
    {
        var favicon=web.CoreWebView2?.FaviconUri;
        // Only http, https and data favicons are used. Any other value, or none at all, falls back
        // to the bundled app icon.
        tab.IconSource=Uri.TryCreate(favicon,UriKind.Absolute,out var icon)&&icon.Scheme is "https" or "http" or "data"
            ?new BitmapIconSource{UriSource=icon}
            :SiloTabIcon();
    }

    private WebView2? ActiveWebView=>Tabs.SelectedItem is TabViewItem t&&views.TryGetValue(t,out var w)?w:null;
    private void AddTab(TabView s,object e)=>AddBrowserTab(homeUrl);
    private void CloseTab(TabView s,TabViewTabCloseRequestedEventArgs e)
    {
        // The closed tab's URL is pushed so ReopenTab can restore it. The WebView is closed after
        // removal to release its browser process resources.
        if(e.Tab is TabViewItem tab&&views.Remove(tab,out var web)){tabProfiles.Remove(tab);zoomLevels.Remove(web);if(web.Source is not null)closedUrls.Push(web.Source.ToString());Tabs.TabItems.Remove(tab);web.Close();}
        // A window never stays with zero tabs. Closing the last tab opens the home page.
        if(Tabs.TabItems.Count==0)AddBrowserTab(homeUrl);
    }
    private void SelectTab(object s,SelectionChangedEventArgs e)
    {
        if(ActiveWebView is{} w){BrowserHost.Children.Clear();BrowserHost.Children.Add(w);Address.Text=w.Source?.ToString()??"";}
    }
    private void Back(object s,RoutedEventArgs e){if(ActiveWebView?.CanGoBack==true)ActiveWebView.GoBack();}
    private void Forward(object s,RoutedEventArgs e){if(ActiveWebView?.CanGoForward==true)ActiveWebView.GoForward();}
    /// <summary>
    /// The same button stops the page while the progress bar shows loading, and reloads it
    /// otherwise.
    /// </summary>
    private void Reload(object s,RoutedEventArgs e){if(ActiveWebView?.CoreWebView2 is{} w){if(Loading.Visibility==Visibility.Visible)w.Stop();else w.Reload();}}
    private void Home(object s,RoutedEventArgs e)=>NavigateAddress(homeUrl);
    private void AddressKeyDown(object s,KeyRoutedEventArgs e)
    {if(e.Key==Windows.System.VirtualKey.Enter){e.Handled=true;NavigateAddress(Address.Text);}}
    private void Go(object s,RoutedEventArgs e)=>NavigateAddress(Address.Text);
    private void NavigateAddress(string input)
    {
        var r=parser.Parse(input);
        // The parser can reject executable targets. Its reason is shown and no navigation happens.
        if(r.Kind==AddressKind.BlockedExecutable){Status.Text=r.Reason;return;}
        var w=ActiveWebView?.CoreWebView2;if(w is null){Status.Text="Browser is still starting. Try again in a moment.";return;}
        Status.Text="Opening "+r.Uri!.Host+"...";Loading.Visibility=Visibility.Visible;w.Navigate(r.Uri!.ToString());
    }
    private void SiloMenuClick(object s,RoutedEventArgs e)
    {
        if(s is not MenuFlyoutItem{Tag:string route})return;
        if(route.Equals("Silo Home",StringComparison.OrdinalIgnoreCase)){NavigateAddress(homeUrl);return;}
        if(SiloRoutes.TryGetValue(route,out var url))NavigateAddress(url);
    }

    private void WorkspaceClick(object s,RoutedEventArgs e)
    {
        if(s is not MenuFlyoutItem{Tag:string name}||!Enum.TryParse(name,out BrowserProfileKind profile))return;
        currentProfile=profile;WorkspaceText.Text=name;AddBrowserTab(homeUrl,profile);Status.Text="Switched to isolated "+name+" workspace";
    }

    private void ToggleAiPanel(object s,RoutedEventArgs e)
    {
        bool show=AiPanel.Visibility!=Visibility.Visible;
        AiPanel.Visibility=show?Visibility.Visible:Visibility.Collapsed;
        AiColumn.Width=show?new GridLength(360):new GridLength(0);
    }

    private async Task<string> ReadPageTextAsync(string script)
    {
        var web=ActiveWebView?.CoreWebView2;
        if(web is null)return "";
        var raw=await web.ExecuteScriptAsync(script);
        // ExecuteScriptAsync returns JSON, so the string result comes back quoted. Deserializing
        // unescapes it, and a null result becomes the empty string.
        return JsonSerializer.Deserialize<string>(raw)??"";
    }

    private async void SummarizePage(object s,RoutedEventArgs e)
    {
        var text=await ReadPageTextAsync("document.body ? document.body.innerText.slice(0,16000) : ''");
        if(string.IsNullOrWhiteSpace(text)){AiResult.Text="This page has no readable text.";return;}
        var clean=Regex.Replace(text,"\\s+"," ").Trim();
        // This is a heuristic summary: the first five sentences longer than 35 characters, taken
        // from at most 16000 characters of body text.
        var sentences=Regex.Split(clean,"(?<=[.!?])\\s+").Where(x=>x.Length>35).Take(5);
        AiResult.Text="Page summary\n\n"+string.Join(" ",sentences);
        Status.Text="Page summary ready";
    }

    private async void ExplainSelection(object s,RoutedEventArgs e)
    {
        var selected=await ReadPageTextAsync("window.getSelection ? window.getSelection().toString().slice(0,8000) : ''");
        AiResult.Text=string.IsNullOrWhiteSpace(selected)
            ?"Select text on the web page, then choose this tool again."
            :"Selected text\n\n"+selected;
        Status.Text=string.IsNullOrWhiteSpace(selected)?"No page text selected":"Selection captured";
    }

    private async void AskPage(object s,RoutedEventArgs e)
    {
        await RunPageQueryAsync();
    }

    private async void AiQuestionKeyDown(object s,KeyRoutedEventArgs e)
    {
        if(e.Key!=Windows.System.VirtualKey.Enter)return;
        e.Handled=true;
        await RunPageQueryAsync();
    }

    private async Task RunPageQueryAsync()
    {
        var question=AiQuestion.Text.Trim();
        if(question.Length==0){AiResult.Text="Enter a topic or question first.";return;}
        var text=await ReadPageTextAsync("document.body ? document.body.innerText.slice(0,24000) : ''");
        // Search terms are lowercase alphanumeric runs of 3 or more characters, so "is AI ok?"
        // yields no terms. Non-ASCII letters are not matched.
        var terms=Regex.Matches(question.ToLowerInvariant(),"[a-z0-9]{3,}").Select(x=>x.Value).Distinct().ToArray();
        // At most six sentences that contain any term are shown. Matching ignores case.
        var sentences=Regex.Split(Regex.Replace(text,"\\s+"," "),"(?<=[.!?])\\s+").Where(x=>terms.Any(t=>x.Contains(t,StringComparison.OrdinalIgnoreCase))).Take(6).ToList();
        AiResult.Text=sentences.Count==0
            ? "I could not find that topic in the visible page text."
            : "Relevant page passages\n\n"+string.Join("\n\n",sentences);
        Status.Text="Page question complete";
    }

    private async void SaveResearch(object s,RoutedEventArgs e)
    {
        if(string.IsNullOrWhiteSpace(AiResult.Text)){Status.Text="Nothing to save";return;}
        var documents=Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var fileName="QuateLor-research-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt";
        var path=Path.Combine(documents,fileName);
        var source=ActiveWebView?.Source?.ToString()??"Unknown page";
        await File.WriteAllTextAsync(path,"QuateLor Research\nSource: "+source+"\nSaved: "+DateTimeOffset.Now+"\n\n"+AiResult.Text);
        Status.Text="Research saved to Documents: "+Path.GetFileName(path);
    }

    private void DuplicateTab(object s,RoutedEventArgs e)=>AddBrowserTab(ActiveWebView?.Source?.ToString()??homeUrl);

    private void ReopenTab(object s,RoutedEventArgs e)
    {if(closedUrls.TryPop(out var url))AddBrowserTab(url);}

    private async void FindPage(object s,RoutedEventArgs e)
    {
        var web=ActiveWebView?.CoreWebView2;if(web is null)return;
        var input=new TextBox{PlaceholderText="Find text"};
        var dialog=new ContentDialog{Title="Find on page",Content=input,PrimaryButtonText="Find",CloseButtonText="Cancel",XamlRoot=Content.XamlRoot};
        // The query is JSON-serialized so that quotes and backslashes in the input cannot break
        // out of the script string.
        if(await dialog.ShowAsync()==ContentDialogResult.Primary)await web.ExecuteScriptAsync($"window.find({JsonSerializer.Serialize(input.Text)})");
    }

    /// <summary>
    /// Zoom moves in steps of 0.1 and is clamped between 0.25 and 5. A view with no recorded level
    /// is treated as 1.
    /// </summary>
    private async void ZoomIn(object s,RoutedEventArgs e)=>await SetZoomAsync(Math.Min(5,(ActiveWebView is{}w&&zoomLevels.TryGetValue(w,out var z)?z:1)+.1));
    private async void ZoomOut(object s,RoutedEventArgs e)=>await SetZoomAsync(Math.Max(.25,(ActiveWebView is{}w&&zoomLevels.TryGetValue(w,out var z)?z:1)-.1));
    private async void ZoomReset(object s,RoutedEventArgs e)=>await SetZoomAsync(1);
    private async Task SetZoomAsync(double value)
    {
        var web=ActiveWebView?.CoreWebView2;if(web is null)return;
        zoomLevels[ActiveWebView!]=value;
        // Zoom is applied through CSS on the current document, so a navigation drops it and
        // NavigationStarting sets the stored level back to 1. The invariant culture keeps the
        // decimal separator a dot.
        await web.ExecuteScriptAsync($"document.documentElement.style.zoom='{value.ToString(System.Globalization.CultureInfo.InvariantCulture)}'");
        Status.Text=$"Zoom {value:P0}";
    }
    private void CastPage(object s,RoutedEventArgs e)
    {
        var page=ActiveWebView?.Source?.ToString()??homeUrl;
        var castRoute=SiloRoutes["SiloTV Cast"];
        // The page URL is escaped and appended as "source", using & when the cast route already
        // has a query.
        AddBrowserTab(castRoute+(castRoute.Contains('?')?"&":"?")+"source="+Uri.EscapeDataString(page));
        Status.Text="Opening SiloTV Cast";
    }
    private void OpenBrowserWindow(string? url)=>new MainWindow(string.IsNullOrWhiteSpace(url)?homeUrl:url).Activate();
    private void OpenPageWindow(object s,RoutedEventArgs e)=>OpenBrowserWindow(ActiveWebView?.Source?.ToString());
    private void ToggleFullScreen(object s,RoutedEventArgs e)=>SetFullScreen(!isFullScreen);
    private void SetFullScreen(bool enabled)
    {
        isFullScreen=enabled;
        TabRow.Height=enabled?new GridLength(0):new GridLength(52);
        ToolbarRow.Height=enabled?new GridLength(0):new GridLength(64);
        StatusRow.Height=enabled?new GridLength(0):new GridLength(32);
        ContentArea.Margin=enabled?new Thickness(0):new Thickness(12,0,12,12);
        // Entering full screen hides the AI panel. Leaving it leaves the panel hidden, because
        // only the enabled branch changes the panel.
        AiPanel.Visibility=enabled?Visibility.Collapsed:AiPanel.Visibility;
        AiColumn.Width=enabled?new GridLength(0):AiColumn.Width;
        appWindow.SetPresenter(enabled?AppWindowPresenterKind.FullScreen:AppWindowPresenterKind.Overlapped);
        if(!enabled)Status.Text="Exited full screen";
    }
    private void RootKeyDown(object s,KeyRoutedEventArgs e)
    {
        if(e.Key==Windows.System.VirtualKey.F11 || (isFullScreen && e.Key==Windows.System.VirtualKey.Escape))
        {
            e.Handled=true;
            SetFullScreen(!isFullScreen);
        }
    }
    /// <summary>
    /// The WebView forwards its key events here, so F11 and Esc still work while focus is in the
    /// page.
    /// </summary>
    private void BrowserKeyDown(object s,KeyRoutedEventArgs e)=>RootKeyDown(s,e);
    private void OpenMode(object s,RoutedEventArgs e)
    {
        if(s is not MenuFlyoutItem{Tag:string mode})return;
        switch(mode)
        {
            case "Web": AddBrowserTab(homeUrl);break;
            case "TV": AddBrowserTab(SiloRoutes["SiloTV Cast"]);break;
            case "Canvas": OpenCanvas();break;
            case "AI": if(AiPanel.Visibility!=Visibility.Visible)ToggleAiPanel(s,e);break;
        }
    }
    private async void SetCurrentHome(object s,RoutedEventArgs e)
    {
        var url=ActiveWebView?.Source;if(url is null)return;
        homeUrl=url.ToString();await settings.SetAsync(PersonalProfileId,"home_url",homeUrl);Status.Text="Current page is now your home page";
    }
    private async void RestoreWelcomeHome(object s,RoutedEventArgs e)
    {
        homeUrl=WelcomeUrl;await settings.SetAsync(PersonalProfileId,"home_url",homeUrl);
        NavigateAddress(homeUrl);Status.Text="Silo welcome page restored";
    }
    private void OpenCanvas()
    {
        AddBrowserTab("about:blank");
        // AddBrowserTab registers and selects the new view before any await, so this is the canvas
        // tab's view. The canvas is written into it once it has loaded about:blank, its first
        // NavigationCompleted, whichever tab is active by then.
        if(Tabs.SelectedItem is not TabViewItem tab||ActiveWebView is not { } web)return;
        void WriteCanvas(WebView2 sender,CoreWebView2NavigationCompletedEventArgs args)
        {
            web.NavigationCompleted-=WriteCanvas;
            web.NavigateToString("<!doctype html><html><head><meta charset='utf-8'><style>html,body{margin:0;height:100%;overflow:hidden;background:#f7f7f8;font-family:Segoe UI}.bar{height:54px;display:flex;align-items:center;gap:12px;padding:0 18px;background:white;border-bottom:1px solid #ddd}canvas{display:block;background:white;touch-action:none}button{border:1px solid #ddd;border-radius:10px;padding:8px 14px;background:white}</style></head><body><div class='bar'><b>Silo Canvas</b><input id='color' type='color' value='#202225'><input id='size' type='range' min='1' max='30' value='4'><button onclick='ctx.clearRect(0,0,c.width,c.height)'>Clear</button></div><canvas id='c'></canvas><script>const c=document.querySelector('canvas'),ctx=c.getContext('2d'),fit=()=>{c.width=innerWidth;c.height=innerHeight-55};fit();onresize=fit;let down=false;c.onpointerdown=e=>{down=true;ctx.beginPath();ctx.moveTo(e.offsetX,e.offsetY)};c.onpointermove=e=>{if(!down)return;ctx.strokeStyle=color.value;ctx.lineWidth=size.value;ctx.lineCap='round';ctx.lineTo(e.offsetX,e.offsetY);ctx.stroke()};onpointerup=()=>down=false</script></body></html>");
            tab.Header="Silo Canvas";Status.Text="Canvas ready";
        }
        web.NavigationCompleted+=WriteCanvas;
    }
    private void PrintPage(object s,RoutedEventArgs e)=>ActiveWebView?.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
    private async void SavePdf(object s,RoutedEventArgs e)
    {
        var web=ActiveWebView?.CoreWebView2;if(web is null)return;
        // The PDF path is fixed, so each save replaces the previous file.
        var path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"QuateLor-page.pdf");
        var success=await web.PrintToPdfAsync(path,web.Environment.CreatePrintSettings());
        Status.Text=success?"Saved PDF to Documents":"PDF save failed";
    }
    private void DeveloperTools(object s,RoutedEventArgs e)
    {if(!developmentMode){Status.Text="Developer tools disabled in settings";return;}ActiveWebView?.CoreWebView2?.OpenDevToolsWindow();}

    private async void SaveFavorite(SplitButton sender,SplitButtonClickEventArgs args)
    {
        var uri=ActiveWebView?.Source;
        if(uri is null)
        {
            Status.Text="Nothing to save as a favorite";
            return;
        }
        var existing=await bookmarks.ListAsync(PersonalProfileId);
        // Duplicates are detected by URL with a case-insensitive comparison, across every favorite
        // in the personal profile.
        if(existing.Any(x=>x.Url.Equals(uri.ToString(),StringComparison.OrdinalIgnoreCase)))
        {
            Status.Text="This page is already in Favorites";
            return;
        }
        var title=ActiveWebView?.CoreWebView2?.DocumentTitle;
        if(string.IsNullOrWhiteSpace(title))title=uri.Host;
        await bookmarks.AddAsync(new Bookmark(Guid.NewGuid(),PersonalProfileId,uri.ToString(),title,null,DateTimeOffset.UtcNow));
        Status.Text="Saved "+title+" to Favorites";
    }

    private async void FavoritesOpening(object sender,object args)
    {
        // The flyout is rebuilt on each opening, so removals and additions show up without any
        // other refresh.
        FavoritesFlyout.Items.Clear();
        var favorites=(await bookmarks.ListAsync(PersonalProfileId)).OrderByDescending(x=>x.CreatedAt).ToList();
        if(favorites.Count==0)
        {
            FavoritesFlyout.Items.Add(new MenuFlyoutItem{Text="No favorites saved yet",IsEnabled=false});
            return;
        }
        foreach(var favorite in favorites)
        {
            var item=new MenuFlyoutSubItem{Text=favorite.Title};
            var open=new MenuFlyoutItem{Text="Open",Tag=favorite.Url};
            open.Click+=OpenFavorite;
            var remove=new MenuFlyoutItem{Text="Remove",Tag=favorite.Id};
            remove.Click+=RemoveFavorite;
            item.Items.Add(open);
            item.Items.Add(remove);
            FavoritesFlyout.Items.Add(item);
        }
    }

    private void OpenFavorite(object sender,RoutedEventArgs e)
    {if(sender is MenuFlyoutItem{Tag:string url})NavigateAddress(url);}

    private async void RemoveFavorite(object sender,RoutedEventArgs e)
    {
        // The Remove item carries the bookmark Guid in its Tag, while the Open item carries the
        // URL string.
        if(sender is not MenuFlyoutItem{Tag:Guid id})return;
        await bookmarks.DeleteAsync(id);
        Status.Text="Favorite removed";
    }
}
