/*
 * Start (intro, tour, tray start), sidebar, preferences, guide page and tray.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LunaQuest;
using Microsoft.Win32;
using Xunit;

public class WindowTests
{
    [Fact]
    public void FirstRunPlaysIntroThenTwelveStepTourThatEscapeEnds()
    {
        // Empty settings and a deleted ini make a first run.
        H.Reset(""); File.Delete(H.Ini);
        using (var f = H.Open())
        {
            Assert.Equal(new System.Drawing.Size(1100, 760), f.ClientSize);
            Assert.Equal(0, H.Get<int>(f, "page"));
            Assert.NotNull(H.Get<IntroOverlay>(f, "intro"));
            // The tour appears after the intro.
            H.Until(() => H.Get<TutorialOverlay>(f, "tour") != null, 5000, "tour");
            var tour = H.Get<TutorialOverlay>(f, "tour");
            Assert.Equal(12, H.Get<System.Collections.IList>(tour, "steps").Count);
            // OnKeyDown is invoked directly: Right moves to step 1, Escape removes the tour and
            // saves TutorialSeen.
            H.Call(tour, "OnKeyDown", new KeyEventArgs(Keys.Right));
            Assert.Equal(1, H.Get<int>(tour, "index"));
            H.Call(tour, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.Null(H.Get<TutorialOverlay>(f, "tour"));
            Assert.True(new Config(H.Ini).TutorialSeen);
        }
    }

    [Fact]
    public void TrayStartStaysHiddenWithIconAndNoIntro()
    {
        H.Reset(""); File.Delete(H.Ini);
        // Started with tray: true, the window stays hidden with the tray icon shown and no intro.
        using (var f = H.Open(tray: true))
        {
            Assert.False(f.Visible);
            Assert.True(H.Get<NotifyIcon>(f, "tray").Visible);
            Assert.Null(H.Get<IntroOverlay>(f, "intro"));
        }
    }

    [Fact]
    public void SidebarButtonsOpenTheirPagesAndShowTheirName()
    {
        H.Reset();
        using (var f = H.Open())
        {
            var nav = H.Get<NavButton[]>(f, "nav");
            var tip = H.Get<NavTip>(f, "navTip");
            // Sidebar order differs from page order: button i opens page expected[i], so the last
            // button opens page 2.
            int[] expected = { 0, 1, 3, 4, 2 };
            for (int i = 0; i < nav.Length; i++)
            {
                H.Click(nav[i]);
                Assert.Equal(expected[i], H.Get<int>(f, "page"));
                Assert.True(nav[i].Selected);
                // Hovering a button shows the tip with that button's text.
                H.Call(nav[i], "OnMouseEnter", EventArgs.Empty);
                Assert.True(tip.Visible);
                Assert.Equal(nav[i].Text, tip.Text);
            }
        }
    }

    [Fact]
    public void LanguageAndThemeAreSavedThenShownAfterRestart()
    {
        H.Reset();
        using (var f = H.Open())
        {
            // Declines the restart prompt raised by changing the language, so the window stays
            // open; the same is done for the theme.
            H.Answer(DialogResult.No);
            H.Get<Segmented>(f, "segLanguage").SelectedIndex = 1;
            Assert.Equal("en", new Config(H.Ini).Language);
            var swatch = H.Get<System.Collections.Generic.List<ThemeSwatch>>(f, "swatches").First(s => s.ThemeName == "givre");
            H.Answer(DialogResult.No);
            H.Click(swatch);
            Assert.Equal(swatch.ThemeName, new Config(H.Ini).Theme);
            // The preferences status line must mention LunaQuest after the change.
            Assert.Contains("LunaQuest", H.Get<Label>(f, "lblPrefStatus").Text);
        }
        using (var f = H.Open())
        {
            // On the second open the button already reads Connect, which Lang.T leaves as is.
            Assert.Equal("Connect", Lang.T(H.Get<MoonButton>(f, "btnConnect").Text));
            Assert.Equal("en", Lang.Code);
            Assert.True(Theme.IsLight);
            // No French "trouvé" in the log shows its lines are shown in English too.
            Assert.DoesNotContain("trouvé", H.Log(f));
        }
        // Restores French and the default theme for other tests.
        Lang.Load("fr"); Theme.Apply("");
    }

    [Fact]
    public void GuideButtonSaysWhenTheTutorialPageIsMissing()
    {
        H.Reset();
        // The guide page must exist before it is moved away; finally puts it back.
        string page = Path.Combine(H.AppDir, "Tutoriel.html");
        Assert.True(File.Exists(page));
        File.Move(page, page + ".off");
        try
        {
            using (var f = H.Open())
            {
                H.Click(H.Get<NavButton[]>(f, "nav")[4]);
                // The guide is page 2, opened by the last sidebar button, and holds a single
                // MoonButton.
                var button = H.Get<System.Collections.Generic.List<Control>[]>(f, "pages")[2].OfType<MoonButton>().Single();
                bool asked = false;
                // Polls every 100 ms for a modal form, records that one appeared and closes it
                // with OK, so the click below can return.
                var timer = new Timer { Interval = 100 };
                timer.Tick += delegate { var d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal); if (d != null) { asked = true; timer.Stop(); d.DialogResult = DialogResult.OK; } };
                timer.Start();
                H.Click(button);
                Assert.True(asked);
            }
        }
        finally { File.Move(page + ".off", page); }
    }

    [Fact]
    public void TrayMenuMinimiseAndStartWithWindows()
    {
        H.Reset();
        using (var f = H.Open())
        {
            var tray = H.Get<NotifyIcon>(f, "tray");
            // Entries in order; the empty text is the separator.
            Assert.Equal(new[] { "Ouvrir LunaQuest", "Connecter / Déconnecter", "", "Quitter" }, tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
            f.WindowState = FormWindowState.Minimized;
            H.Pump(300);
            // Minimising hides the window to the tray.
            Assert.False(f.Visible);

            var startup = H.Get<ToggleSwitch>(f, "tglStartup");
            startup.Checked = true;
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("\" --tray", (string)run.GetValue("LunaQuest"));
            startup.Checked = false;
            Assert.False(Startup.Enabled);
        }
    }
}
