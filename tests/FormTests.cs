/*
 * Runs SetupForm and MainForm on one background STA thread that runs a Windows Forms message loop,
 * so the forms' awaits and progress reports resume there. UiThread starts that thread on first use
 * and posts each test to it. The xUnit thread blocks until the test ends, and any exception is
 * rethrown on that thread. The setup tests check how the folder box sets the install target and
 * enables Install, and that a language switch re-applies the texts. The main form tests run news
 * and updates against a TestServer and match process names. Each test sets the static L.Current
 * itself, because the language is shared between tests.
 */
namespace Dreamland.Tests;

/// <summary>The forms under test live on one thread with a message loop, as in the program (Mono's forms keep to one such thread).</summary>
static class UiThread
{
    /// <summary>
    /// Lazy, so the first Run creates the thread and every later test reuses the same loop and
    /// context.
    /// </summary>
    static readonly Lazy<SynchronizationContext> Ui = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            // The context is handed back before Application.Run, because Run blocks for the whole
            // life of the thread.
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        // Windows Forms controls need a single-threaded apartment, and the apartment must be set
        // before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the caller until the UI thread has made and published its context.
        return ready.Task.Result;
    });

    /// <summary>Runs a test on the message loop, where the form's awaits and progress reports come back as in the program.</summary>
    public static void Run(Func<Task> test)
    {
        var done = new TaskCompletionSource<bool>();
        // Post queues the async lambda on the loop. The lambda cannot return a task to anyone, so
        // its outcome is carried back through done.
        Ui.Value.Post(async _ =>
        {
            try { await test(); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        // GetResult rethrows the test's own exception instead of an AggregateException, so xUnit
        // reports the failed assertion itself.
        done.Task.GetAwaiter().GetResult();
    }

    public static void Run(Action test) => Run(() => { test(); return Task.CompletedTask; });
}

public class SetupFormTests
{
    [Fact]
    public void FolderDecidesTheTargetAndWhetherInstallIsOffered() => UiThread.Run(() =>
    {
        // The expected strings below are English, so the shared language is set here regardless of
        // test order.
        L.Current = Language.English;
        using var dir = new TempDir();
        using var form = new SetupForm(new LauncherConfig { ShardName = "Dreamland" });
        var folder = form.Controls.OfType<TextBox>().Single();
        var install = form.Buttons.Single(b => b.Style == SkinButtonStyle.Primary);

        // A relative path cannot be a target, so the label reports it and Install stays disabled.
        folder.Text = "relative/folder";
        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Invalid folder.");
        Assert.False(install.Enabled);

        folder.Text = dir.Path;
        // The shard name is appended to the chosen folder, for example <temp>/dl-test-x becomes
        // <temp>/dl-test-x/Dreamland.
        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Will be installed in: " + dir["Dreamland"]);
        Assert.True(install.Enabled);
    });

    [Fact]
    public void SwitchingLanguageReappliesEveryText() => UiThread.Run(() =>
    {
        L.Current = Language.Portuguese;
        using var form = new SetupForm(new LauncherConfig());

        form.ChangeLanguage(Language.Spanish);

        Assert.Equal(Language.Spanish, L.Current);
        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == L.Welcome);
        Assert.Contains(form.Controls.OfType<CheckBox>(), c => c.Text == "Crear acceso directo en el escritorio");
        Assert.Equal("Instalar", form.Buttons.Single(b => b.Style == SkinButtonStyle.Primary).Label);
        // The language button shows the language code plus a down triangle (U+25BE), and its
        // tooltip is in the new language.
        Assert.Contains(form.Buttons, b => b.Label == "ES \u25BE" && b.Tooltip == "Idioma");
        // Puts back the language the test set at its start.
        L.Current = Language.Portuguese;
    });
}

public class MainFormTests
{
    [Fact]
    public void UpdateEndsWithPlayAndNewsAreNewOnlyOnce() => UiThread.Run(async () =>
    {
        L.Current = Language.English;
        using var server = new TestServer();
        using var dir = new TempDir();
        server.Publish(new() { ["ClassicUO/ClassicUO.exe"] = "client", ["Data/map0.mul"] = "map" }, "3.1");
        // The config's NewsUrl is "news.txt", and it is answered from this entry.
        server.Files["news.txt"] = System.Text.Encoding.UTF8.GetBytes("Server restart on Friday.\n");

        using (var form = new MainForm(server.Config(), dir.Path))
        {
            await form.LoadNewsAsync();
            // On a first visit the news gets a "[NEW]" heading, lines are joined with CRLF and the
            // trailing newline is dropped.
            Assert.Equal("[NEW] News since your last visit\r\n\r\nServer restart on Friday.", form.NewsText);

            await form.RunUpdateAsync(fullVerify: false);
            Assert.True(form.Ready);
            // Counts the two downloaded files and names the manifest's version.
            Assert.Equal("Update installed: 2 files (version 3.1).", form.View.Status);
            Assert.Equal("Play", form.Buttons.Single(b => b.Style == SkinButtonStyle.Primary).Label);
            Assert.Equal("map", File.ReadAllText(dir["Data/map0.mul"]));
        }

        // A second form on the same folder sees the same news as already read and finds nothing to
        // download.
        using (var again = new MainForm(server.Config(), dir.Path))
        {
            await again.LoadNewsAsync();
            Assert.Equal("Server restart on Friday.", again.NewsText);
            await again.RunUpdateAsync(fullVerify: false);
            Assert.Equal("Ready to play.", again.View.Status);
        }
    });

    /// <summary>
    /// Nothing is published, so manifest.json and news.txt both answer 404.
    /// </summary>
    [Fact]
    public void UnreachableManifestOffersTryAgainNotPlay() => UiThread.Run(async () =>
    {
        L.Current = Language.English;
        using var server = new TestServer();
        using var dir = new TempDir();
        using var form = new MainForm(server.Config(), dir.Path);

        await form.RunUpdateAsync(fullVerify: false);
        await form.LoadNewsAsync();

        Assert.False(form.Ready);
        Assert.True(form.Failed);
        Assert.Equal(L.UpdateFailedServer, form.View.Status);
        Assert.Equal(L.DetailsInLog, form.View.Left);
        var primary = form.Buttons.Single(b => b.Style == SkinButtonStyle.Primary);
        Assert.Equal(("Try again", true), (primary.Label, primary.Enabled));
        Assert.Equal(L.NewsFailed, form.NewsText);
    });

    [Fact]
    public void ForbiddenProgramsAreFoundByProcessName()
    {
        // Matching ignores case and keeps the first spelling, in input order: "easyuo" adds
        // nothing after "EasyUO", and explorer and RazorEnhanced are not matched.
        Assert.Equal(new[] { "EasyUO", "injection_v2" },
                     MainForm.FindForbidden(new[] { "explorer", "EasyUO", "easyuo", "injection_v2", "RazorEnhanced" }));
    }

    [Fact]
    public void MissingClientIsNotStarted() => UiThread.Run(() =>
    {
        using var dir = new TempDir();
        // Port 9 on loopback is not served by TestServer. The folder is empty, so there is no
        // client exe to start.
        using var form = new MainForm(new LauncherConfig { ManifestUrl = "http://127.0.0.1:9/manifest.json" }, dir.Path);
        Assert.False(form.StartClient());
    });
}
