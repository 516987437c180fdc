/*
 * Each launch request is handled by fetching its HLS playlist, stripping ad blocks through
 * ManifestProbe.Filter and playing the result in Player. Requests come from App.PendingLaunch once
 * the window has loaded, and from App.LaunchRequested, which the constructor subscribes to and
 * OnClosed unsubscribes from. If filtering changed the text, a rewritten copy goes to the temp
 * folder and plays from there; otherwise the original URL plays. Fetch errors and media errors are
 * shown in Status.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using M3u8Player.Sources;

namespace M3u8Player;

// Plays each launch: the one App kept from the command line, and each one a later launch hands over.
public partial class MainWindow : Window
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Address that OnBack opens through the shell; when it is empty the back button stays
    /// disabled.
    /// </summary>
    private string _back = "";

    public MainWindow()
    {
        InitializeComponent();
        App.LaunchRequested += Play;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (App.PendingLaunch is { } pending) Play(pending);
    }

    private void OnClosed(object? sender, EventArgs e) => App.LaunchRequested -= Play;

    /// <summary>
    /// Errors from the fetch, the filter and the file write are caught below and shown in Status
    /// rather than thrown.
    /// </summary>
    private async void Play(LaunchRequest request)
    {
        Activate();
        // An empty URL only brings the window forward, and the previous title and back target stay
        // in place.
        if (request.Url.Length == 0) return;
        var source = new PlayableSource { Title = request.Title, Url = request.Url, Referer = request.Referer };
        Title = source.ToString();
        _back = request.Back;
        BackButton.IsEnabled = _back.Length > 0;
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, source.Url);
            if (!string.IsNullOrEmpty(source.Referer))
                message.Headers.TryAddWithoutValidation("Referer", source.Referer);
            using var response = await Http.SendAsync(message);
            response.EnsureSuccessStatusCode();
            var filtered = ManifestProbe.Filter(await response.Content.ReadAsStringAsync(), source.Url);
            // Skip carries a reason when nothing was removed, and that reason is shown instead of
            // the counts.
            Status.Text = filtered.Skip ?? $"已删除 {filtered.RemovedBlocks} 个插播块，共 {filtered.RemovedSegments} 片";
            var target = new Uri(source.Url);
            if (filtered.Changed)
            {
                // Relative segment lines would resolve against the temp folder, so each is made absolute.
                var lines = filtered.Text.Split('\n');
                // UriLine indexes the same '\n' split of the filtered text, so each line is
                // replaced in place with the resolved absolute URI.
                foreach (var segment in ManifestProbe.Analyze(filtered.Text, source.Url).Segments)
                    lines[segment.UriLine] = segment.Uri;
                var path = Path.Combine(Path.GetTempPath(), source.Id + ".m3u8");
                await File.WriteAllTextAsync(path, string.Join('\n', lines));
                target = new Uri(path);
            }
            Player.Source = target;
            Player.Play();
        }
        catch (Exception ex)
        {
            Status.Text = ex.Message;
        }
    }

    private void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e) => Status.Text = e.ErrorException.Message;

    /// <summary>
    /// Shell execution lets the system open _back with its default handler, not as a program path.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(_back) { UseShellExecute = true });
}
