/*
 * xUnit tests that drive the real app against a temporary root folder. The constructor clears the
 * root, makes it the current directory, writes a server tree with login names, a title list and
 * zipped books, and writes the exe config. Dialogs are answered by a WinForms timer set up by
 * answer. m reads the model anew through the app's handle each time it is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Each test has its own admin folder and a folder as the server (a file:// LoginUrl).
public unsafe class Tests : IDisposable {
    static string root = Path.GetTempPath() + "dlman-tests/";
    Timer timer = new Timer();
    Queue<string> steps;
    DlManApp app;
    DlManApp.Model m => DlManApp.M(app.getAppModel());

    public Tests() {
	if (Directory.Exists(root)) Directory.Delete(root, true);
	Directory.SetCurrentDirectory(Directory.CreateDirectory(root).FullName);
	write("server/login/h1", "山田");
	write("server/list/h1", "a\t国語\nb\t算数");
	write("server/login/h2", "佐藤");
	foreach (string id in new[] { "a", "b" }) {
	    write($"server/books/{id}/{id}.html", id);
	    ZipFile.CreateFromDirectory("server/books/" + id, "server/books/" + id + ".zip");
	}
	// The trailing slash lets beside find list/ and books/ next to login/.
	config("LoginUrl", $"file://{root}server/login/");
	app = new DlManApp();
    }

    public void Dispose() {
	timer.Stop();
	app.Dispose();
    }

    static void write(string path, string text) {
	Directory.CreateDirectory(Path.GetDirectoryName(path));
	File.WriteAllText(path, text);
    }

    static void config(string key, string value) {
	// Rewrites the whole file, always with AdminPath and one other key; config("", "") leaves
	// LoginUrl out.
	File.WriteAllText(typeof(DlManApp).Assembly.Location + ".config",
			  $"<configuration><appSettings><add key='AdminPath' value='{root}admin'/><add key='{key}' value='{value}'/></appSettings></configuration>");
    }

    // Each step clicks a button in the top window or closes it by class name; or 5 idle seconds do.
    void answer(params string[] texts) {
	steps = new Queue<string>(texts);
	// At the default 100 ms interval, 50 idle ticks take five seconds; a form closed this way
	// leaves its step queued.
	int idle = 0;
	timer.Tick += (s, e) => {
	    var form = Application.OpenForms.Cast<Form>().LastOrDefault();
	    var step = steps.FirstOrDefault();
	    // Searches the top form's controls and their children, which reaches buttons inside a
	    // View's panel.
	    var button = form?.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Append(c)).OfType<Button>().FirstOrDefault(b => b.Text == step);
	    // BeginInvoke lets the tick return before the click, so a modal window the click opens
	    // does not stop the timer.
	    if (button != null) form.BeginInvoke((Action)button.PerformClick);
	    else if (form != null && (form.GetType().Name == step || ++idle > 50)) form.Close();
	    else return;
	    if (idle <= 50) steps.Dequeue();
	    idle = 0;
	};
	timer.Start();
    }

    [Fact]
    public void LauncherRemovesSharedSettingTakesNewOrGivenDataShowsCopyrightAndResets() {
	config("", "");
	// Without LoginUrl the install check fails.
	Assert.False(DlManApp.CheckInstallStatus(app.getAppModel()));
	config("LoginUrl", "");
	write("admin/config.txt", "admin");
	write("other/data.txt", "");
	write("other/data.dp5", "<Data><local_user_id>2</local_user_id></Data>");
	// These answers are used up across the three Main runs below, in order; Assert.Empty checks
	// that none is left.
	answer("共有の設定を解除", "OK", "管理者用設定を開始", "新しくデータを作成", "著作権", "OK", "MainView", "終了", "終了", "終了");
	DlManApp.Main(new string[0]);
	DlManApp.Main(new[] { "other/data.txt" });
	Assert.False(File.Exists("admin/config.txt"));
	Assert.True(File.Exists("admin/data.dp5"));
	DlManApp.Main(new[] { "other/data.dp5" });
	Assert.Equal(new[] { "other", "2" }, File.ReadAllLines("admin/config.txt"));
	Assert.Empty(steps);
	write("other/books/a/a.html", "a");
	DlManApp.Main(new[] { "/reset" });
	var find = new ProcessStartInfo("find", "admin -perm 777") { RedirectStandardOutput = true, UseShellExecute = false };
	// After the reset, the admin folder and its data.dp5 have mode 777.
	Assert.Equal("admin\nadmin/data.dp5\n", Process.Start(find).StandardOutput.ReadToEnd());
	Assert.False(Directory.Exists("other/books") || File.Exists("admin/config.txt"));
	// ERROR 010: a folder without data.dp5.
	DlManApp.ImportDpb(app.getAppModel(), "server");
	Assert.False(DlManApp.CheckDataFolder(app.getAppModel()));
    }

    [Fact]
    public void ProgressClosesByItselfAndLoginListsTitlesToDownloadRemoveAndListAnew() {
	app.testProgress();
	Assert.True(app.login("h1"));
	// There is no server/login/wrong, so the download fails.
	Assert.False(app.login("wrong"));
	Assert.Equal(new[] { "国語", "算数" }, m.mine().Select(t => t.name));
	Assert.True(app.downloadTitles(new[] { 0, 1 }));
	int[] titles = { 0, 1 };
	fixed (int* index = titles) {
	    Assert.True(app.removeTitles(2, index));
	    // The first call already removed the folder, so this one is false.
	    Assert.False(app.removeTitles(1, index));
	}
	Assert.False(Directory.Exists(m.book("a")));
	app.downloadTitles(titles);
	// A shorter list drops b, and its book folder goes with it.
	write("server/list/h1", "a\t国語");
	Assert.True(app.login("h1"));
	Assert.False(Directory.Exists(m.book("b")));
	File.Delete("server/list/h1");
	// A missing list fails the login but leaves the old titles in place.
	Assert.False(app.login("h1"));
	Assert.Equal("a", m.mine().Single().id);
	File.Delete("server/books/a.zip");
	Assert.False(app.downloadTitles(new[] { 0 }));
    }

    [Fact]
    public void ChangedUserGetsPupilBookshelfAndRenamedOneButNotOnBrokenData() {
	app.login("h1");
	app.login("h2");
	var view = new dlman.ChangeUserView(app);
	Assert.True(view.updateUserList());
	// Row 0 is h1's user.
	view.list.SelectedIndex = 0;
	answer("変更");
	view.ShowDialog();
	var pupil = new dlman.StudentBookshelfSettingView(app, -1);
	pupil.name_box.Text = "一組";
	// Row 1 is the second title, so the pupil shelf holds only it.
	pupil.list.SetItemChecked(1, true);
	pupil.save();
	var real = new dlman.BookshelfSettingView(app, 0);
	real.name_box.Text = "全部";
	real.save();
	var tabs = new dlman.MainView(app).tabs;
	Assert.Equal(new[] { "全部", "一組" }, tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
	Assert.Equal("算数", ((CheckedListBox)tabs.TabPages[1].Controls[0]).Items[0]);
	// Broken XML makes load fail.
	write("admin/data.dp5", "<Data>");
	Assert.False(new dlman.ChangeUserView(app).updateUserList());
    }

    [Fact]
    public void ExportedTitlesImportForAnotherUserAndDataFolderMoves() {
	app.login("h1");
	app.downloadTitles(new[] { 0, 1 });
	Assert.True(app.exportPortableData(Directory.CreateDirectory("portable").Name));
	app.login("h2");
	// The server folder has no list.txt, so the import fails.
	Assert.False(app.importPortableData("server"));
	Assert.True(app.importPortableDataTitle("portable/a.zip"));
	Assert.Equal("a", m.mine().Single().id);
	Directory.Delete(m.book("b"), true);
	Assert.True(app.importPortableData("portable"));
	var view = new dlman.PreferenceView(app);
	view.changeDataFolder(Directory.CreateDirectory("new").Name);
	Assert.True(view.needRebootP());
	app.Dispose();
	// The new app reads config.txt and so finds the moved data folder.
	app = new DlManApp();
	Assert.Equal("new", m.data_dir);
	Assert.True(File.Exists("new/books/b/b.html"));
    }
}
