/*
 * Tests start-up: the main window title follows the language saved in the registry unless
 * Options.Lang overrides it, and the donate dialog holds an image box with its picture loaded.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace QualeTor.Tests
{
    public class StartTests
    {
        [Fact]
        public void AcceptedTermsStartTheWindowInTheSavedLanguageUnlessLangIsGiven()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\QualeTorValorant"))
            {
                // Storing the current TermsVersion marks the terms as accepted, and Lang en is the
                // saved language.
                k.SetValue("Terms", DonateInfo.TermsVersion);
                k.SetValue("Lang", "en");
            }
            using (var f = new MainForm(new Options())) Assert.Equal("QualeTor", f.Text);
            using (var f = new MainForm(new Options { Lang = "vi" })) Assert.Equal("Hạ Ping", f.Text);
        }

        /// <summary>
        /// Depth-first search of the control tree that returns the first control of type T,
        /// checking each child before that child's own children, or null when none is found.
        /// </summary>
        static T Find<T>(Control c) where T : Control
        {
            foreach (Control x in c.Controls)
            {
                T found = x as T ?? Find<T>(x);
                if (found != null) return found;
            }
            return null;
        }

        [Fact]
        public void DonateShowsTheEmbeddedPicture()
        {
            using (var f = Dialogs.Donate())
            {
                ImageBox box = Find<ImageBox>(f);
                Assert.NotNull(box.Image);
                Assert.Equal(320, box.Width);
            }
        }
    }
}
