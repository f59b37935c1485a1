/*
 * Opens MainForm on a source folder and drives it as a user would, reading its private controls by
 * reflection. After each action the test pumps the message loop, then checks the status label and
 * the status column of the list. Showing the form scans the folder, the Install button installs
 * the ticked rows, and leaving the save-folder box rescans the rows only when its text has
 * changed.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Cymebex.XContent.Tests
{
    /// <summary>The window, shown under a display (Xvfb), driven as a user would.</summary>
    public class WindowTests : TempFolders
    {
        /// <summary>
        /// Looks up a private instance field by name, so renaming a control's field in MainForm
        /// breaks these tests.
        /// </summary>
        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// The status is the list's fourth column, index 3.
        /// </summary>
        private static string[] Statuses(ListView list)
        {
            var statuses = new string[list.Items.Count];
            for (int i = 0; i < statuses.Length; i++)
                statuses[i] = list.Items[i].SubItems[3].Text;
            return statuses;
        }

        /// <summary>
        /// Handles queued messages a fixed 20 times rather than waiting for a state, so a scan that
        /// needs more rounds would fail the asserts.
        /// </summary>
        private static void Pump()
        {
            for (int i = 0; i < 20; i++)
                Application.DoEvents();
        }

        [Fact]
        public void EmptyFolderIsScannedOnceShown()
        {
            using (var form = new MainForm(NewFolder()))
            {
                form.Show();
                Pump();
                Assert.Equal("No Xbox 360 packages were found in that folder.", Field<Label>(form, "_status").Text);
            }
        }

        [Fact]
        public void ScanInstallAndRescan()
        {
            string source = NewFolder(), root = NewFolder();
            WriteMixed(source);
            // Starts with the package magic but is only five bytes long, so it is counted as a
            // package and shown as unreadable.
            File.WriteAllBytes(Path.Combine(source, "tiny.dlc"), new byte[] { (byte)'L', (byte)'I', (byte)'V', (byte)'E', 0 });
            using (var form = new MainForm(source))
            {
                TextBox rootBox = Field<TextBox>(form, "_root");
                ListView list = Field<ListView>(form, "_list");
                Label status = Field<Label>(form, "_status");
                rootBox.Text = root;
                form.Show();
                Pump();

                // Six packages means the five from WriteMixed plus tiny.dlc, without readme.txt.
                // The three new ones are the Ready rows.
                Assert.Equal("Found 6 package(s), 3 new. Tick what you want and press Install.", status.Text);
                string other = "Skipped: for another game (4D5307E6)", tiny = "Unreadable: file too small to be a package",
                       video = "Skipped: unsupported content type 00090000", again = "Already installed (tick to reinstall)";
                // Rows are sorted by file name. broken.dlc is Ready, since scanning does not
                // follow its chains.
                Assert.Equal(new[] { "Ready", "Ready", other, "Ready", tiny, video }, Statuses(list));
                // The row text is the package's display name, not its file name.
                Assert.Equal("Classic kits", list.Items[1].Text);
                Assert.Equal("Squads (save)", list.Items[3].SubItems[1].Text);

                // The click installs before it returns, so the statuses can be checked right away.
                Field<Button>(form, "_install").PerformClick();
                Assert.Equal(new[] { "Error: bad block chain for a.bin: 904 bytes missing, 1/2 blocks", "Installed (2 files)",
                                     other, "Installed (1 files)", tiny, video },
                             Statuses(list));
                // With both a DLC and a squads save installed, both hints are appended.
                Assert.Equal("Installed 2 package(s), 1 failed. DLC loads automatically when the game starts. "
                             + "Load the squads from the game's squad menu.", status.Text);
                Assert.True(File.Exists(Path.Combine(root, "0000000000000000", "454108E4", "00000002", "kits.dlc", "kit", "a.bin")));

                // The save-folder box entered and left unchanged keeps the ticks: the failed row,
                // unticked, is not tried again.
                list.Items[0].Checked = false;
                rootBox.Focus();
                Pump();
                list.Focus();
                Pump();
                Field<Button>(form, "_install").PerformClick();
                // Nothing is left ticked, and the trailing space shows that no hint is appended.
                Assert.Equal("Installed 0 package(s). ", status.Text);

                // A save folder changed and left: the rows are scanned against it again.
                rootBox.Focus();
                Pump();
                // A new empty save folder makes every installable row Ready again.
                rootBox.Text = NewFolder();
                list.Focus();
                Pump();
                Assert.Equal(new[] { "Ready", "Ready", other, "Ready", tiny, video }, Statuses(list));

                rootBox.Focus();
                Pump();
                rootBox.Text = root;
                list.Focus();
                Pump();
                // Back on the first root, the two installed packages are seen as already there,
                // while broken.dlc, never installed, stays Ready.
                Assert.Equal(new[] { "Ready", again, other, again, tiny, video }, Statuses(list));
            }
        }
    }
}
