/*
 * Rules the whole program rests on: settings defaults, body.json, and Lang.T's matching.
 */
using System.IO;
using LunaQuest;
using Xunit;

public class RulesTests
{
    [Fact]
    public void ConfigKeepsDefaultsForMissingFileAndKeys()
    {
        // A fixed temp path, deleted first so the first Config sees no file.
        string path = Path.Combine(Path.GetTempPath(), "lq-rules.ini");
        File.Delete(path);
        var c = new Config(path);
        Assert.True(c.Intro);
        Assert.False(c.TutorialSeen);
        Assert.Equal("fr", c.Language);
        Assert.Equal("", c.AlvrFolder);
        // C:\A=B shows only the first '=' splits key from value; Intro, absent from the file,
        // keeps its default true.
        File.WriteAllText(path, "Language=ja\nTutorialSeen=true\nAlvrFolder=C:\\A=B\n");
        c = new Config(path);
        Assert.Equal("ja", c.Language);
        Assert.True(c.TutorialSeen && c.Intro);
        Assert.Equal("C:\\A=B", c.AlvrFolder);
        // Save keeps keys read from the file, such as Language, next to the changed ones.
        c.KeepAwake = false; c.Theme = "givre"; c.Save();
        c = new Config(path);
        Assert.False(c.KeepAwake);
        Assert.Equal("givre", c.Theme);
        Assert.Equal("ja", c.Language);
    }

    [Fact]
    public void BodyConfigDefaultsPartialFileAndRoundTrip()
    {
        H.Reset();
        // After Reset every field is at its default.
        var b = BodyConfig.Load();
        Assert.Equal("fbt", b.Mode);
        Assert.All(BodyConfig.Joints, j => Assert.True(b.Enabled[j]));
        Assert.All(BodyConfig.Joints, j => Assert.Equal(new double[6], b.Offsets[j]));
        // JointsKey follows enabled joints and offsets, so disabling waist and moving chest
        // changes it.
        string all = b.JointsKey();
        b.Mode = "fbe"; b.Enabled["waist"] = false; b.Offsets["chest"][1] = 0.035;
        b.Save();
        Assert.NotEqual(all, b.JointsKey());
        var again = BodyConfig.Load();
        Assert.Equal("fbe", again.Mode);
        Assert.False(again.Enabled["waist"]);
        Assert.Equal(0.035, again.Offsets["chest"][1]);
        Assert.Equal(b.JointsKey(), again.JointsKey());
        // A file holding only a mode gives defaults for every joint, the same key as untouched
        // defaults.
        File.WriteAllText(H.BodyJson, "{\"mode\":\"mix\"}");
        again = BodyConfig.Load();
        Assert.Equal("mix", again.Mode);
        Assert.Equal(all, again.JointsKey());
    }

    [Fact]
    public void LangMatchesWholeLinesThenWordBoundedFragments()
    {
        try
        {
            Lang.Load("en");
            Assert.Equal("Connect", Lang.T("Connecter"));
            Assert.Equal("ADB found: /x/adb.exe", Lang.T("ADB trouvé : /x/adb.exe"));
            // A message with several lines is translated line by line, keeping the blank line.
            Assert.EndsWith("\n\nRestart now?", Lang.T("LunaQuest doit redémarrer pour appliquer ce changement.\n\nRedémarrer maintenant ?"));
            // Text with no entry comes back unchanged.
            Assert.Equal("Casques", Lang.T("Casques"));
            Assert.Equal("", Lang.T(""));
            Assert.Null(Lang.T(null));
            // An unknown code falls back to French.
            Lang.Load("xx");
            Assert.Equal("fr", Lang.Code);
            Assert.Equal("Connecter", Lang.T("Connecter"));
        }
        finally { Lang.Load("fr"); }
    }
}
