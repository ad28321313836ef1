using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using QuateLor.Core;
using QuateLor.Infrastructure;

namespace QuateLor.App;

public partial class App : Application
{
    /// <summary>
    /// The repositories MainWindow resolves; set in OnLaunched before the first window opens.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The database lives in a QuateLor folder under the user's local application data, beside the
    /// WebView2 profile folders.
    /// </summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuateLor");
        Directory.CreateDirectory(folder);
        var database = new BrowserDatabase(new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "quatelor.db") }.ToString());
        database.Initialize();
        Services = new ServiceCollection()
            .AddSingleton(database)
            .AddSingleton<IBookmarkRepository, SqliteBookmarkRepository>()
            .AddSingleton<IHistoryRepository, SqliteHistoryRepository>()
            .AddSingleton<ISessionStore, SqliteSessionStore>()
            .AddSingleton<ISettingsRepository, SqliteSettingsRepository>()
            .BuildServiceProvider();
        new MainWindow().Activate();
    }
}
