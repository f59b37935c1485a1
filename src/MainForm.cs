/*
 * Builds the installer window and drives it. The user picks a folder of packages and the game's
 * save folder, Scan lists every package found with its type, size and status, and InstallChecked
 * unpacks the ticked rows through Installer. A row stores its package path in Tag only when the
 * package was readable and not rejected. InstallChecked reopens each package from that path,
 * because Scan disposes every package it opens. _paths is filled alongside the list, and its count
 * tells the save-folder handlers whether a scan has already run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Cymebex.XContent
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Accent colour for the buttons and for rows that installed successfully.
        /// </summary>
        private static readonly Color Green = Color.FromArgb(0, 139, 105);
        private static readonly Color Dark = Color.FromArgb(24, 32, 30);

        private readonly TextBox _source;
        private readonly TextBox _root;
        private readonly ListView _list;
        private readonly Button _install;
        private readonly Label _status;
        /// <summary>
        /// Paths of the rows last listed, in list order; only its count is read elsewhere.
        /// </summary>
        private readonly List<string> _paths = new List<string>();
        /// <summary>
        /// Save-folder text exactly as it was at the last scan, before trimming; the Leave handler
        /// compares _root.Text against it.
        /// </summary>
        private string _scannedRoot;

        public MainForm(string initialSource)
        {
            Text = "Install DLC & Squads - 2010 FIFA World Cup";
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(760, 500);
            MinimumSize = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(237, 240, 237);

            // If the executable's icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            Panel header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Dark };
            Label title = new Label
            {
                Text = "INSTALL DLC & SQUADS",
                UseMnemonic = false,   // '&' is not an accelerator prefix here
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.White,
                AutoSize = true,
                Location = new Point(16, 8)
            };
            Label subtitle = new Label
            {
                Text = "Kits, balls, adboards and squad files copied from your own Xbox 360",
                ForeColor = Color.FromArgb(245, 221, 157),
                AutoSize = true,
                Location = new Point(19, 40)
            };
            header.Controls.Add(title);
            header.Controls.Add(subtitle);

            Label srcLabel = MakeLabel("1. Folder with your packages", 76);
            _source = new TextBox { Bounds = new Rectangle(16, 96, 610, 24),
                                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Button srcBrowse = MakeButton("Browse...", 634, 95);
            srcBrowse.Click += delegate { BrowseSource(); };

            Label dstLabel = MakeLabel("2. Game save folder (leave as is unless you moved it)", 128);
            _root = new TextBox { Bounds = new Rectangle(16, 148, 610, 24),
                                  Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                                  Text = Installer.DefaultRoot };
            Button dstBrowse = MakeButton("Browse...", 634, 147);
            dstBrowse.Click += delegate { BrowseRoot(); };

            // The row ticks choose what InstallChecked installs.
            _list = new ListView
            {
                Bounds = new Rectangle(16, 184, 728, 248),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                View = View.Details,
                CheckBoxes = true,
                FullRowSelect = true,
                HideSelection = false
            };
            // Column order matters: InstallChecked writes each result into SubItems[3], the Status
            // column.
            _list.Columns.Add("Content", 300);
            _list.Columns.Add("Type", 110);
            _list.Columns.Add("Size", 80, HorizontalAlignment.Right);
            _list.Columns.Add("Status", 220);

            _status = new Label
            {
                Bounds = new Rectangle(16, 444, 560, 40),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Text = "Choose the folder where you copied the DLC / squad files from your console."
            };
            // Starts disabled; Scan enables it once the list has at least one row.
            _install = new Button
            {
                Text = "Install selected",
                Bounds = new Rectangle(594, 446, 150, 34),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = Green,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Enabled = false
            };
            _install.Click += delegate { InstallChecked(); };

            Controls.AddRange(new Control[] { header, srcLabel, _source, srcBrowse, dstLabel, _root,
                                              dstBrowse, _list, _status, _install });

            // Pressing Enter in the source box scans without opening the dialog.
            _source.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) Scan(); };
            // Leaving the save-folder box rescans only after a scan has run, and only when the
            // folder differs from the one scanned against, so each status matches the folder now
            // entered and the user's ticks stay otherwise.
            _root.Leave += delegate { if (_paths.Count > 0 && _root.Text != _scannedRoot) Scan(); };

            if (!string.IsNullOrEmpty(initialSource))
            {
                _source.Text = initialSource;
                // A source passed in at start is scanned once the window is first shown, so the
                // wait cursor and the list appear on a visible form.
                Shown += delegate { Scan(); };
            }
        }

        private Label MakeLabel(string text, int top)
        {
            return new Label { Text = text, AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                               Location = new Point(14, top) };
        }

        private Button MakeButton(string text, int left, int top)
        {
            return new Button
            {
                Text = text,
                Bounds = new Rectangle(left, top, 110, 26),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlatStyle = FlatStyle.Flat,
                BackColor = Green,
                ForeColor = Color.White
            };
        }

        private void BrowseSource()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Select the folder with the files copied from your Xbox 360 "
                    + "(for example the 454108E4 folder).";
                // The dialog opens at the current source only when that folder exists.
                if (Directory.Exists(_source.Text))
                    dlg.SelectedPath = _source.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _source.Text = dlg.SelectedPath;
                    Scan();
                }
            }
        }

        private void BrowseRoot()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Select the game's save folder (normally Documents\\FIFA World Cup 2010).";
                if (Directory.Exists(_root.Text))
                    dlg.SelectedPath = _root.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _root.Text = dlg.SelectedPath;
                    // A new save folder triggers a rescan only when a list is already shown, so
                    // the Already installed statuses are worked out again against it. Scan also
                    // records the new text, so leaving the box afterwards does not scan a second
                    // time.
                    if (_paths.Count > 0)
                        Scan();
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch: it clears rows and paths, finds packages under the
        /// source, opens each one to fill its row, and counts the new rows that are not rejected. A
        /// package that throws while being read becomes a red Unreadable row and the scan goes on.
        /// An exception from the search itself ends the scan and is shown in the status line.
        /// </summary>
        private void Scan()
        {
            _list.Items.Clear();
            _paths.Clear();
            // Surrounding whitespace and double quotes are stripped, so a path pasted with quotes
            // still works.
            string src = _source.Text.Trim().Trim('"');
            // An empty source leaves the list empty and returns before any search.
            if (src.Length == 0)
                return;
            string dst = _root.Text.Trim().Trim('"');
            // The untrimmed text is stored, because that is the form the Leave handler compares.
            _scannedRoot = _root.Text;

            Cursor = Cursors.WaitCursor;
            try
            {
                List<string> found = Installer.FindPackages(src);
                int ready = 0;
                foreach (string path in found)
                {
                    ListViewItem it;
                    try
                    {
                        using (StfsPackage p = new StfsPackage(path))
                        {
                            // The row shows the package's display name, or its file name when it
                            // has none.
                            string title = string.IsNullOrEmpty(p.DisplayName)
                                ? Path.GetFileName(path) : p.DisplayName;
                            it = new ListViewItem(title);
                            it.SubItems.Add(Installer.KindLabel(p));
                            it.SubItems.Add(FormatSize(new FileInfo(path).Length));

                            string reject = Installer.Rejection(p);
                            // Each row gets one of three statuses: rejected rows are grey and
                            // unticked, installed rows are unticked but can be ticked again, and
                            // new rows are ticked and counted in ready.
                            if (reject != null)
                            {
                                it.SubItems.Add("Skipped: " + reject);
                                it.ForeColor = Color.Gray;
                            }
                            else if (Installer.IsInstalled(dst, p, Installer.DefaultProfileXuid))
                            {
                                it.SubItems.Add("Already installed (tick to reinstall)");
                                it.Checked = false;
                            }
                            else
                            {
                                it.SubItems.Add("Ready");
                                it.Checked = true;
                                ready++;
                            }
                            // Rejected and unreadable rows keep a null Tag, so InstallChecked
                            // skips them even if they are ticked.
                            it.Tag = reject == null ? path : null;
                        }
                    }
                    catch (Exception ex)
                    {
                        it = new ListViewItem(Path.GetFileName(path));
                        it.SubItems.Add("?");
                        it.SubItems.Add(FormatSize(new FileInfo(path).Length));
                        it.SubItems.Add("Unreadable: " + ex.Message);
                        it.ForeColor = Color.Firebrick;
                    }
                    // The full path goes in the tooltip because the first column shows only a
                    // name.
                    it.ToolTipText = path;
                    _list.Items.Add(it);
                    _paths.Add(path);
                }
                _list.ShowItemToolTips = true;

                // The button is enabled whenever any row exists, even if none can be installed;
                // such rows are then skipped.
                _install.Enabled = _list.Items.Count > 0;
                // found counts every package listed, including rejected and unreadable ones, while
                // ready counts only the ticked new ones.
                if (found.Count == 0)
                    _status.Text = "No Xbox 360 packages were found in that folder.";
                else
                    _status.Text = string.Format("Found {0} package(s), {1} new. Tick what you want and press Install.",
                        found.Count, ready);
            }
            catch (Exception ex)
            {
                _status.Text = "Could not read the folder: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Installs every ticked row that has a path, under the default profile, and writes the
        /// outcome into that row's Status column. A failing package gets an Error status and the
        /// loop moves on to the next one; the status line then sums up the results.
        /// </summary>
        private void InstallChecked()
        {
            string dst = _root.Text.Trim().Trim('"');
            // An empty save folder is refused before any package is opened.
            if (dst.Length == 0)
            {
                _status.Text = "Choose the game save folder first.";
                return;
            }

            int ok = 0, fail = 0, dlc = 0, squads = 0;
            Cursor = Cursors.WaitCursor;
            // The finally block restores the button and the cursor even if something escapes the
            // loop.
            _install.Enabled = false;
            try
            {
                foreach (ListViewItem it in _list.Items)
                {
                    string path = it.Tag as string;
                    if (!it.Checked || path == null)
                        continue;
                    try
                    {
                        using (StfsPackage p = new StfsPackage(path))
                        {
                            int n = Installer.Install(dst, p, Installer.DefaultProfileXuid);
                            it.SubItems[3].Text = string.Format("Installed ({0} files)", n);
                            it.ForeColor = Green;
                            // A row that installed is unticked, so pressing Install again does not
                            // repeat it.
                            it.Checked = false;
                            ok++;
                            // These counts decide which hints the summary adds.
                            if (p.IsDlc)
                                dlc++;
                            else if (Installer.KindLabel(p).StartsWith("Squads"))
                                squads++;
                        }
                    }
                    catch (Exception ex)
                    {
                        it.SubItems[3].Text = "Error: " + ex.Message;
                        it.ForeColor = Color.Firebrick;
                        fail++;
                    }
                    // Processing pending messages lets the list repaint each row's new status
                    // while the loop keeps running on the UI thread.
                    Application.DoEvents();
                }
            }
            finally
            {
                Cursor = Cursors.Default;
                _install.Enabled = true;
            }

            // Example: three installed and one failed, one of them DLC, gives: Installed 3
            // package(s), 1 failed. DLC loads automatically when the game starts.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Installed {0} package(s)", ok);
            if (fail > 0) sb.AppendFormat(", {0} failed", fail);
            sb.Append(". ");
            if (dlc > 0) sb.Append("DLC loads automatically when the game starts. ");
            if (squads > 0) sb.Append("Load the squads from the game's squad menu.");
            _status.Text = sb.ToString();
        }

        /// <summary>
        /// Sizes from 1 MB (1048576 bytes) upward show one decimal in MB, and smaller sizes round
        /// up to whole KB. Example: 5000 bytes gives 4.88, shown as 5 KB; 1572864 bytes gives 1.5
        /// MB; 0 bytes gives 0 KB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024 * 1024)
                return string.Format("{0:0.0} MB", bytes / 1048576.0);
            return string.Format("{0:0} KB", Math.Ceiling(bytes / 1024.0));
        }
    }
}
