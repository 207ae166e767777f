/*
 * Checks CommonGlobalization against the text files in Resources/ beside the tests: which
 * languages it lists, how Message falls back from the chosen culture to English and then to
 * registered defaults, how defaults of controls are registered, and how Messages collects a form's
 * texts. All tests share one GermanProgram fixture, so the German culture and every default
 * registered on the singleton carry over between tests, whatever order they run in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Common_Globalization;
using Xunit;

// The program's start: the culture is chosen before the first Instance, which reads Resources/ beside the tests.
public class GermanProgram
{
    public CommonGlobalization Texts;
    public string ThreadCulture;
    public string ThreadUICulture;

    public GermanProgram()
    {
        // Set before Instance is first read; the fixture then records the thread's cultures so a
        // test can check that choosing de-DE also set them.
        CommonGlobalization.CultureName = "de-DE";
        Texts = CommonGlobalization.Instance;
        ThreadCulture = Thread.CurrentThread.CurrentCulture.Name;
        ThreadUICulture = Thread.CurrentThread.CurrentUICulture.Name;
    }
}

public class CommonGlobalizationTests : IClassFixture<GermanProgram>
{
    private readonly GermanProgram m_Program;

    public CommonGlobalizationTests(GermanProgram program)
    {
        m_Program = program;
    }

    [Fact]
    public void AvailableLanguagesListEachCultureFileWithItsLanguageNames()
    {
        Dictionary<string, string> languages = m_Program.Texts.AvailableLanguages;

        // The keys are sorted because the dictionary's order is not part of the check.
        Assert.Equal(new[] { "", "de-DE", "en-US" }, languages.Keys.OrderBy(k => k).ToArray());
        Assert.StartsWith("Deutsch", languages["de-DE"]);
        Assert.EndsWith("German", languages["de-DE"]);
        Assert.Equal("", languages[""]);
        // the line without a separator before it did not stop the file, and the first text of an ID won
        Assert.Equal("Dialog", m_Program.Texts.Message("Dlg:Title", false));
    }

    [Fact]
    public void MessageFallsBackFromTheCultureToEnglishToTheDefaults()
    {
        CommonGlobalization texts = m_Program.Texts;
        texts.addDefaultMessage("Main:DefaultOnly", "registered default");

        Assert.Equal("de-DE", m_Program.ThreadCulture);
        Assert.Equal("de-DE", m_Program.ThreadUICulture);
        Assert.Equal("Hauptfenster", texts.Message("Main:Title"));
        Assert.Equal("Only in English", texts.Message("Main:EnglishOnly"));
        Assert.Equal("registered default", texts.Message("Main:DefaultOnly"));
        Assert.Null(texts.Message("Main:Missing"));
        // With false only the culture's own text counts, so an ID found only in English gives
        // null.
        Assert.Null(texts.Message("Main:EnglishOnly", false));
        // Translate returns the ID itself where Message returns null.
        Assert.Equal("Main:Missing", texts.Translate("Main:Missing"));
        try
        {
            CommonGlobalization.DefaultCulture = "en-US";
            Assert.Equal("Main window", texts.Message("Main:Title"));
        }
        finally
        {
            // Restored in finally because the fixture is shared: a failed assert would otherwise
            // leave English for the tests that run later.
            CommonGlobalization.DefaultCulture = "de-DE";
        }
    }

    [Fact]
    public void DefaultsOfControlsMenuItemsAndKeysAreRegisteredOncePerForm()
    {
        CommonGlobalization texts = m_Program.Texts;
        Label label = new Label { Name = "labelName", Text = "Name" };
        texts.addDefaultMessage(label, "Form");
        // The second registration under the same name must keep "Name": only the first text
        // registered for a control is stored.
        label.Text = "changed later";
        texts.addDefaultMessage(label, "Form");
        // An empty Text registers nothing, while the button with empty Text registers its
        // ToolTipText, so "Form" holds exactly three values.
        texts.addDefaultMessage(new TextBox { Name = "textEmpty", Text = "" }, "Form");
        texts.addDefaultMessage(new ToolStripMenuItem { Name = "menuFile", Text = "File" }, "Form");
        texts.addDefaultMessage(new ToolStripButton { Name = "buttonSave", Text = "", ToolTipText = "Save the file" }, "Form");
        texts.addDefaultMessage(new Label { Name = "labelOther", Text = "Other form" }, "FormOther");
        texts.addDefaultMessage("Plain:Key", "first");
        texts.addDefaultMessage("Plain:Key", "second");

        Dictionary<string, string> form = texts.GetDefaultMessages("Form");

        Assert.Equal(new[] { "File", "Name", "Save the file" }, form.Values.OrderBy(v => v).ToArray());
        foreach (KeyValuePair<string, string> pair in form)
        {
            // Each generated key must resolve through Message to the value stored under it.
            Assert.Equal(pair.Value, texts.Message(pair.Key));
        }
        Assert.Single(texts.GetDefaultMessages("FormOther"));
        Assert.Equal("first", texts.Message("Plain:Key"));
    }

    [Fact]
    public void MessagesOfAFormPreferTranslationsOverDefaults()
    {
        CommonGlobalization texts = m_Program.Texts;
        texts.addDefaultMessage("Dlg:Title", "default title");
        texts.addDefaultMessage("Dlg:Ok", "OK");

        Dictionary<string, string> dialog = texts.Messages("Dlg:");

        // Messages strips the "Dlg:" prefix from the keys; the translated Title wins over its
        // default, and Ok, with no translation, comes from the defaults.
        Assert.Equal(2, dialog.Count);
        Assert.Equal("Dialog", dialog["Title"]);
        Assert.Equal("OK", dialog["Ok"]);
    }
}
