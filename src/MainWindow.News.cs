using ValsaLor.Engine;

namespace ValsaLor;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// The news tab: the chosen realm's status, polled while the window is open, and the
/// server's news posts.
/// </summary>
internal sealed partial class MainWindow
{
    private readonly TabItem newsTab = new() { Header = "News" };
    private readonly TextBlock realmStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), FontWeight = FontWeights.SemiBold };
    private readonly StackPanel newsList = new();
    // The client build the server did not accept yet, while its message shows.
    private string? updatingBuild;

    private void BuildNews()
    {
        var page = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(realmStatus, Dock.Top);
        page.Children.Add(realmStatus);
        page.Children.Add(new ScrollViewer { Content = newsList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        newsTab.Content = page;
        tabs.Items.Add(newsTab);
    }

    /// <summary>Status and news now, then the status every 30 seconds.</summary>
    private void StartServerPolling()
    {
        _ = RefreshStatusAsync();
        _ = LoadNewsAsync();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += async (_, _) => await RefreshStatusAsync();
        timer.Start();
    }

    private async Task RefreshStatusAsync()
    {
        if (realmBox.SelectedItem is not RealmDef realm)
            realmStatus.Text = LauncherProfile.ServerHost + ": no status for a typed realmlist";
        else
        {
            var s = await ServerInfo.GetStatusAsync(realm.StatusUrl);
            realmStatus.Text = !s.Reachable ? realm.Name + ": the server cannot be reached"
                : realm.Name + (s.Up ? ": online" : ": offline") + " · login " + (s.Login ? "up" : "down") +
                  " · world " + (s.World ? "up" : "down") + " · " + s.Online + " players online" +
                  (s.UptimeText.Length > 0 ? " · up " + s.UptimeText : "");
        }
        await ServerInfo.RefreshServerBuildAsync();
        if (updatingBuild != null && LauncherProfile.AcceptsBuild(updatingBuild))
        {
            Status("The server accepts your game build " + updatingBuild + " now. Click Play.");
            updatingBuild = null;
        }
    }

    private async Task LoadNewsAsync()
    {
        var news = await ServerInfo.GetNewsAsync();
        newsList.Children.Clear();
        if (news.Count == 0) newsList.Children.Add(new TextBlock { Text = "No news right now." });
        // Important (blue) posts come first, set apart by their colour.
        foreach (var item in news.OrderByDescending(item => item.Blue))
        {
            var post = new StackPanel();
            post.Children.Add(new TextBlock { Text = (item.Blue ? "Important: " : "") + item.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Paint(item.Blue ? Brand.Cyan : Brand.Gold2) });
            var meta = string.Join(" · ", new[] { item.Date, item.Author }.Where(part => part.Length > 0));
            if (meta.Length > 0) post.Children.Add(new TextBlock { Text = meta, Opacity = 0.7, Margin = new Thickness(0, 2, 0, 4) });
            post.Children.Add(new TextBlock { Text = item.Text, TextWrapping = TextWrapping.Wrap });
            if (item.Url != null)
            {
                var url = new Uri(item.Url);
                var more = ActionButton("Read more", () => OpenLink(url));
                more.HorizontalAlignment = HorizontalAlignment.Left;
                more.Margin = new Thickness(0, 6, 0, 0);
                post.Children.Add(more);
            }
            newsList.Children.Add(new Border
            {
                Child = post,
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 10),
                Background = Paint(item.Blue ? Brand.Blue : Brand.Night),
                BorderBrush = Paint(item.Blue ? Brand.Cyan : Brand.Blue),
                BorderThickness = new Thickness(1),
            });
        }
    }
}
