/*
 * A fixed-size, DPI-scaled launcher window. It runs an Updater on a pool task and reads that
 * object's Phase, Done, Total and CurrentFile ten times a second to redraw the status line,
 * progress bar and news. It fetches server status once when shown and then every minute. A
 * saved-account panel fills in login and password. Play can first check the credentials against a
 * login server in the background, then starts the game through Account and closes the window. All
 * background results return to the UI thread through BeginInvoke, and OnShown starts the first
 * update run and the status polling.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NordeVan
{
    class MainForm : Form
    {
        /// <summary>
        /// Design size in 96-DPI units. Every bound below is given in these units and passed
        /// through S or R, so at 120 DPI (k = 1.25) the client area becomes 950 by 688.
        /// </summary>
        const int W = 760, H = 550;

        /// <summary>
        /// The worker task writes this object's progress fields while RefreshView reads them on the
        /// UI thread.
        /// </summary>
        Updater updater;
        readonly Options opts;
        /// <summary>
        /// Replaced by every StartUpdate and cancelled in OnFormClosing.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// While this task is unfinished, StartUpdate does nothing, and closing during Download
        /// asks for confirmation.
        /// </summary>
        Task<Outcome> worker;
        /// <summary>
        /// Reset to null at each run and set only when the run completes without fault or
        /// cancellation.
        /// </summary>
        Outcome? outcome;
        /// <summary>
        /// Text shown in the detail line while the phase is Error.
        /// </summary>
        string error;
        ServerStatus lastStatus;   // last fetched status; null = unreachable
        bool statusLoaded;         // false until the first poll comes back

        readonly Label status = new Label();
        readonly Label detail = new Label();
        readonly Bar bar = new Bar();
        readonly TextBox news = new TextBox();
        readonly Button play = new Button();
        readonly Button check = new Button();
        readonly Button site = new Button();
        readonly LinkLabel lang = new LinkLabel();
        readonly Label serverStatus = new Label();
        /// <summary>
        /// Refreshes the header status every minute, but only after OnShown starts it.
        /// </summary>
        readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        readonly Label accTitle = new Label();
        readonly Label loginLabel = new Label();
        readonly Label passLabel = new Label();
        readonly ListBox accounts = new ListBox();
        readonly Label accEmpty = new Label();
        readonly LinkLabel forget = new LinkLabel();
        readonly TextBox loginBox = new TextBox();
        readonly TextBox passBox = new TextBox();
        readonly CheckBox remember = new CheckBox();
        readonly Label accHint = new Label();
        /// <summary>
        /// Runs only between StartUpdate and Finished, and redraws the progress from the updater's
        /// fields.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Screen scale factor, left at 1 until the constructor measures the horizontal DPI.
        /// </summary>
        float k = 1f;

        #region "DPI scaling"

        /// <summary>
        /// Rounds to the nearest pixel: with k = 1.5, S(21) gives 31.5, which rounds to 32.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * k); }
        /// <summary>
        /// Each component is scaled and rounded on its own, so position and size round
        /// independently.
        /// </summary>
        Rectangle R(int x, int y, int w, int h) { return new Rectangle(S(x), S(y), S(w), S(h)); }

        #endregion

        #region "Progress"

        /// <summary>
        /// Snapshot of bytes done and the time of the last speed sample; speed is a smoothed rate
        /// in bytes per second.
        /// </summary>
        long lastDone;
        DateTime lastTick = DateTime.UtcNow;
        double speed;

        #endregion

        public MainForm(Updater updater, Options opts)
        {
            this.updater = updater;
            this.opts = opts;
            // Automatic scaling is off because every size is scaled by hand through k. k must be
            // set before ClientSize and the bounds below, since S reads it.
            AutoScaleMode = AutoScaleMode.None;
            using (Graphics g = CreateGraphics()) k = g.DpiX / 96f;

            Text = Strings.T("title");
            ClientSize = new Size(S(W), S(H));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Palette.Bg;
            ForeColor = Palette.Text;
            Font = new Font("Segoe UI", 9.75f);
            DoubleBuffered = true;

            // Prefers the embedded icon and falls back to the executable's own icon. Any failure
            // is swallowed, so the window still opens with the default icon.
            try
            {
                using (Stream s = typeof(MainForm).Assembly.GetManifestResourceStream("NordeVan.belrorio.ico"))
                    Icon = s != null ? new Icon(s) : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch (Exception) { }

            // The language link and server status are children of the header, so their transparent
            // backgrounds show the header behind them.
            Header header = new Header { Bounds = R(0, 0, W, 120) };
            Controls.Add(header);

            #region "Server status / language"

            lang.Bounds = R(660, 14, 86, 20);
            lang.TextAlign = ContentAlignment.MiddleRight;
            lang.LinkColor = lang.ActiveLinkColor = lang.VisitedLinkColor = Palette.Muted;
            lang.LinkBehavior = LinkBehavior.HoverUnderline;
            lang.BackColor = Color.Transparent;
            lang.LinkClicked += delegate { ToggleLanguage(); };
            header.Controls.Add(lang);

            serverStatus.Bounds = R(440, 86, 306, 22);
            serverStatus.TextAlign = ContentAlignment.MiddleRight;
            serverStatus.BackColor = Color.Transparent;
            serverStatus.Font = new Font("Segoe UI Semibold", 9.75f);
            header.Controls.Add(serverStatus);

            statusTimer.Tick += delegate { LoadServerStatus(); };

            #endregion

            #region "News panel"

            Panel newsPanel = new Panel();
            newsPanel.Bounds = R(24, 136, 452, 258);
            newsPanel.BackColor = Palette.Panel;
            newsPanel.Padding = new Padding(S(16), S(12), S(16), S(12));
            // The border is drawn one pixel inside the panel because DrawRectangle also paints the
            // far edge at Width and Height.
            newsPanel.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Palette.GoldDim)) e.Graphics.DrawRectangle(p, 0, 0, newsPanel.Width - 1, newsPanel.Height - 1);
            };
            news.Multiline = true;
            news.ReadOnly = true;
            news.BorderStyle = BorderStyle.None;
            news.BackColor = Palette.Panel;
            news.ForeColor = Palette.Text;
            news.Dock = DockStyle.Fill;
            news.TabStop = false;
            newsPanel.Controls.Add(news);
            Controls.Add(newsPanel);

            #endregion

            #region "Account panel"

            Panel accPanel = new Panel();
            accPanel.Bounds = R(492, 136, 244, 258);
            accPanel.BackColor = Palette.Panel;
            accPanel.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Palette.GoldDim)) e.Graphics.DrawRectangle(p, 0, 0, accPanel.Width - 1, accPanel.Height - 1);
            };

            accTitle.Bounds = R(14, 10, 140, 20);
            accTitle.Font = new Font("Segoe UI Semibold", 10f);
            accTitle.ForeColor = Palette.Gold;
            forget.Bounds = R(150, 12, 80, 18);
            forget.TextAlign = ContentAlignment.MiddleRight;
            forget.LinkColor = forget.ActiveLinkColor = forget.VisitedLinkColor = Palette.Muted;
            // When disabled, the link takes the panel's background colour, so it vanishes while no
            // account is selected.
            forget.DisabledLinkColor = Palette.Panel;
            forget.LinkBehavior = LinkBehavior.HoverUnderline;
            forget.TabStop = false;
            forget.LinkClicked += delegate { ForgetAccount(); };

            accounts.Bounds = R(14, 36, 216, 86);
            accounts.BorderStyle = BorderStyle.FixedSingle;
            accounts.BackColor = Palette.Raised;
            accounts.ForeColor = Palette.TextBright;
            // With DrawMode OwnerDrawFixed, ItemHeight must be scaled by hand because automatic
            // scaling is off.
            accounts.IntegralHeight = false;
            accounts.DrawMode = DrawMode.OwnerDrawFixed;
            accounts.ItemHeight = S(21);
            accounts.DrawItem += DrawAccount;
            accounts.SelectedIndexChanged += delegate { PickAccount(); };
            // Double-click plays only with a row selected; Play itself still requires the button
            // to be enabled.
            accounts.DoubleClick += delegate { if (accounts.SelectedIndex >= 0) Play(); };
            accEmpty.Dock = DockStyle.Fill;
            accEmpty.TextAlign = ContentAlignment.MiddleCenter;
            accEmpty.ForeColor = Palette.Muted;
            accEmpty.Font = new Font("Segoe UI", 8.25f);
            // The empty-list hint lives inside the list box and fills it. LoadAccounts shows it
            // only when no logins are saved.
            accounts.Controls.Add(accEmpty);

            loginLabel.Bounds = R(14, 134, 70, 20);
            passLabel.Bounds = R(14, 164, 70, 20);
            loginLabel.ForeColor = passLabel.ForeColor = Palette.Muted;
            // Both boxes drop a shown account status when edited. The login box also gets
            // TypedLogin after this handler, so the status is cleared before the password is
            // synced.
            foreach (TextBox t in new TextBox[] { loginBox, passBox })
            {
                t.BorderStyle = BorderStyle.FixedSingle;
                t.BackColor = Palette.Raised;
                t.ForeColor = Palette.TextBright;
                t.TextChanged += delegate { ClearAccountStatus(); };
            }
            loginBox.Bounds = R(86, 132, 144, 24);
            // Caps typed input at 14 characters for the login and 16 for the password.
            loginBox.MaxLength = 14;
            loginBox.TextChanged += delegate { TypedLogin(); };
            passBox.Bounds = R(86, 162, 144, 24);
            passBox.MaxLength = 16;
            passBox.UseSystemPasswordChar = true;

            remember.Bounds = R(14, 192, 216, 22);
            remember.ForeColor = Palette.Text;
            remember.FlatStyle = FlatStyle.Flat;

            accHint.Bounds = R(14, 216, 216, 36);
            accHint.ForeColor = Palette.Muted;
            accHint.Font = new Font("Segoe UI", 8.25f);

            accPanel.Controls.AddRange(new Control[] { accTitle, forget, accounts, loginLabel, loginBox, passLabel, passBox, remember, accHint });
            // Runs after both boxes are wired, so selecting the first saved login fires
            // PickAccount and fills the fields before the window appears.
            LoadAccounts(null);
            Controls.Add(accPanel);

            #endregion

            #region "Status / progress"

            // W - 48 leaves a 24-unit margin on each side, a width of 712 design units.
            status.Bounds = R(24, 410, W - 48, 24);
            status.Font = new Font("Segoe UI Semibold", 11f);
            status.ForeColor = Palette.TextBright;
            Controls.Add(status);

            detail.Bounds = R(24, 434, W - 48, 20);
            detail.ForeColor = Palette.Muted;
            detail.AutoEllipsis = true;
            Controls.Add(detail);

            bar.Bounds = R(24, 460, W - 48, 8);
            Controls.Add(bar);

            #endregion

            #region "Buttons"

            Style(play, true);
            play.Bounds = R(556, 484, 180, 48);
            play.Font = new Font("Segoe UI Semibold", 13f);
            play.Click += delegate { Play(); };
            Controls.Add(play);

            Style(check, false);
            check.Bounds = R(24, 492, 170, 34);
            // A manual check always forces a full check, whatever the options say.
            check.Click += delegate { StartUpdate(true); };
            Controls.Add(check);

            Style(site, false);
            site.Bounds = R(204, 492, 120, 34);
            site.Click += delegate { OpenSite(); };
            Controls.Add(site);

            // Enter anywhere in the form clicks Play, so a typed password can be submitted
            // straight away.
            AcceptButton = play;

            #endregion

            // ApplyTexts comes last because it sets every caption and calls RefreshView, which
            // touches all the controls created above.
            timer.Tick += delegate { RefreshView(); };
            ApplyTexts();
        }

        /// <summary>
        /// Flat buttons keep their custom colours when disabled, so the EnabledChanged handler
        /// swaps them by hand. A primary button falls back to the panel colour, and both kinds get
        /// muted text.
        /// </summary>
        static void Style(Button b, bool primary)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            b.FlatAppearance.BorderSize = 1;
            if (primary)
            {
                b.BackColor = Palette.Gold;
                b.ForeColor = Palette.Bg;
                b.FlatAppearance.BorderColor = Palette.GoldBright;
                b.FlatAppearance.MouseOverBackColor = Palette.GoldBright;
                b.FlatAppearance.MouseDownBackColor = Palette.GoldDim;
            }
            else
            {
                b.BackColor = Palette.Raised;
                b.ForeColor = Palette.Text;
                b.FlatAppearance.BorderColor = Palette.GoldDim;
                b.FlatAppearance.MouseOverBackColor = Palette.PanelHover;
                b.FlatAppearance.MouseDownBackColor = Palette.Panel;
            }
            b.EnabledChanged += delegate
            {
                if (primary) b.BackColor = b.Enabled ? Palette.Gold : Palette.Panel;
                b.ForeColor = b.Enabled ? (primary ? Palette.Bg : Palette.Text) : Palette.Muted;
            };
        }

        #region "Update run"

        /// <summary>
        /// Runs once the window is visible and has a handle, which the BeginInvoke calls in the
        /// continuations need. The first run is not forced to be full.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            StartUpdate(false);
            LoadServerStatus();
            statusTimer.Start();
        }

        /// <summary>
        /// Starting is refused while a run is in progress. The token and updater are copied to
        /// locals so the task keeps its own token even after cts is replaced. The continuation
        /// fires on success, fault and cancellation alike, and it hands the result to Finished on
        /// the UI thread.
        /// </summary>
        void StartUpdate(bool full)
        {
            if (worker != null && !worker.IsCompleted) return;
            updater.FullCheck = full || opts.Full;
            outcome = null;
            error = null;
            play.Enabled = false;
            check.Enabled = false;
            cts = new CancellationTokenSource();
            CancellationToken token = cts.Token;
            Updater u = updater;
            worker = Task.Run(delegate { return u.Run(token); });
            worker.ContinueWith(delegate(Task<Outcome> t) { BeginInvoke((Action)(() => Finished(t))); });
            timer.Start();
        }

        void Finished(Task<Outcome> t)
        {
            // The timer stops first so no further tick redraws stale progress. A cancelled run
            // returns without a redraw, leaving the last view in place.
            timer.Stop();
            check.Enabled = true;
            if (t.IsFaulted)
            {
                Exception ex = t.Exception.GetBaseException();
                if (ex is OperationCanceledException) return;
                // An UpdateException message is shown as is; any other exception is prefixed with
                // its type name.
                error = ex is UpdateException ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                updater.Log("error: " + ex);
                updater.Phase = Phase.Error;

                UpdateException ue = ex as UpdateException;
                if (ue != null && ue.NeedsAdmin
                    && MessageBox.Show(this, Strings.T("ask.admin", updater.Root), Text,
                                       MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    RestartAsAdmin();
                }
            }
            else if (t.IsCanceled) return;
            else
            {
                outcome = t.Result;
                // Restarting means the run has arranged its own restart, so the form closes
                // without redrawing.
                if (outcome == Outcome.Restarting) { Close(); return; }
                if (outcome == Outcome.Offline) updater.Phase = Phase.Offline;
                // Play is enabled only when the game executable exists on disk, even after an
                // offline or finished run.
                play.Enabled = File.Exists(GameExe());
                if (play.Enabled) play.Focus();
            }
            RefreshView();
        }

        string GameExe()
        {
            // The manifest's relative path uses forward slashes, which are turned into backslashes
            // before being combined with Root. A built-in path is used until a manifest is loaded.
            string exe = updater.Manifest != null ? updater.Manifest.Exe : "system/belrorio.exe";
            return Path.Combine(updater.Root, exe.Replace('/', '\\'));
        }

        void RefreshView()
        {
            Phase ph = updater.Phase;
            // Interlocked.Read keeps these 64-bit reads whole while the worker thread writes them.
            long done = Interlocked.Read(ref updater.Done);
            long total = Math.Max(1, Interlocked.Read(ref updater.Total));
            // Integer percent clamped to 100. Total is floored at 1 so an unknown total never
            // divides by zero. Example: 300 of 1200 bytes gives 25.
            int percent = (int)Math.Min(100, done * 100 / total);

            DateTime now = DateTime.UtcNow;
            double dt = (now - lastTick).TotalSeconds;
            // The speed is sampled at most every half second and smoothed 70/30. For example, a
            // speed of 1000 B/s plus 1000 new bytes over 0.5 s (instant rate 2000) gives 1300. A
            // shrinking done count counts as zero, and the first sample replaces a zero speed
            // outright.
            if (dt >= 0.5)
            {
                double inst = Math.Max(0, done - lastDone) / dt;
                speed = speed <= 0 ? inst : speed * 0.7 + inst * 0.3;
                lastDone = done; lastTick = now;
            }

            // Colour and detail are reset on every tick so a previous phase's amber text or file
            // name does not linger.
            status.ForeColor = Palette.TextBright;
            detail.Text = "";
            switch (ph)
            {
                case Phase.Idle:
                case Phase.Manifest:
                    status.Text = Strings.T("st.manifest");
                    // These phases have no measurable fraction, so the bar gets -1 instead of a
                    // percent.
                    bar.Value = -1;
                    break;
                case Phase.SelfUpdate:
                    status.Text = Strings.T("st.self");
                    bar.Value = percent;
                    break;
                case Phase.Scan:
                    status.Text = Strings.T("st.scan", percent);
                    detail.Text = updater.CurrentFile;
                    bar.Value = percent;
                    break;
                case Phase.WaitGame:
                    status.Text = Strings.T("st.wait");
                    status.ForeColor = Palette.Amber;
                    detail.Text = Strings.T("scan.files", updater.FilesToDownload);
                    bar.Value = -1;
                    // Reassessed on every tick: play is enabled while waiting only if no login
                    // check is running and the executable exists.
                    play.Enabled = !checking && File.Exists(GameExe());
                    break;
                case Phase.Download:
                    // Play is forced off on every tick during the download, even though the
                    // WaitGame case may have enabled it.
                    play.Enabled = false;
                    status.Text = Strings.T("st.download", percent);
                    detail.Text = Strings.T("dl.detail",
                        Strings.Size(done), Strings.Size(total), Strings.Size((long)speed),
                        Strings.Eta(speed > 1 ? (total - done) / speed : double.NaN))
                        + "   ·   " + updater.CurrentFile;
                    bar.Value = percent;
                    break;
                case Phase.Done:
                    status.Text = Strings.T("st.done");
                    status.ForeColor = Palette.Green;
                    bar.Value = 100;
                    break;
                case Phase.Offline:
                    status.Text = File.Exists(GameExe()) ? Strings.T("st.offline") : Strings.T("st.noexe");
                    status.ForeColor = Palette.Amber;
                    detail.Text = updater.OfflineReason;
                    bar.Value = 0;
                    break;
                case Phase.Error:
                    status.Text = Strings.T("st.error");
                    status.ForeColor = Palette.Red;
                    detail.Text = error;
                    bar.Value = 0;
                    break;
            }

            // The account panel owns this line while the game is being prepared:
            // it is the one bit of information the player still needs to read.
            if (accountStatus != null)
            {
                // Red means the check failed; bright text means a check is still running.
                status.Text = accountStatus;
                status.ForeColor = checking ? Palette.TextBright : Palette.Red;
                detail.Text = accountDetail ?? "";
            }

            // The bar is invalidated so its new value repaints. News is re-applied on every
            // refresh so a manifest loaded mid-run appears.
            bar.Invalidate();
            ApplyNews();
        }

        void ApplyNews()
        {
            Manifest m = updater.Manifest;
            // Uses the news in the current language, falls back to the other language, and then to
            // the welcome text. Line endings are first folded to \n so existing \r\n pairs are not
            // doubled when converted back, since a multiline TextBox breaks lines only on \r\n.
            string text = m == null ? "" : (Strings.Ru ? m.News : m.NewsEn);
            if (string.IsNullOrWhiteSpace(text) && m != null) text = Strings.Ru ? m.NewsEn : m.News;
            if (string.IsNullOrWhiteSpace(text)) text = Strings.T("welcome");
            text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");

            // RefreshView calls this ten times a second. Skipping identical text avoids resetting the
            // scroll position and remeasuring.
            if (news.Text == text) return;
            news.Text = text;
            // Measuring with the client width and a zero height gives the wrapped text height. The
            // vertical scrollbar appears only when that height exceeds the visible area.
            Size s = TextRenderer.MeasureText(text, news.Font, new Size(news.ClientSize.Width, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            news.ScrollBars = s.Height > news.ClientSize.Height ? ScrollBars.Vertical : ScrollBars.None;
        }

        #endregion

        #region "Language / server status"

        /// <summary>
        /// Called from the constructor and again on each language switch. The link always shows the
        /// name of the other language.
        /// </summary>
        void ApplyTexts()
        {
            play.Text = Strings.T("play");
            check.Text = Strings.T("check");
            site.Text = Strings.T("site");
            lang.Text = Strings.Ru ? "English" : "Русский";
            ShowServerStatus();
            accTitle.Text = Strings.T("acc.title");
            loginLabel.Text = Strings.T("acc.login");
            passLabel.Text = Strings.T("acc.password");
            remember.Text = Strings.T("acc.remember");
            accHint.Text = Strings.T("acc.hint");
            forget.Text = Strings.T("acc.remove");
            accEmpty.Text = Strings.T("acc.empty");
            RefreshView();
        }

        void LoadServerStatus()
        {
            // The site is resolved on the UI thread, while the fetch runs on the pool. The result
            // is dropped if the form is disposed or has no handle by the time the fetch completes.
            string site = Updater.SiteFor(updater.Manifest);
            Task.Run(delegate { return ServerStatus.Fetch(site); }).ContinueWith(delegate(Task<ServerStatus> t)
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke((Action)(() =>
                {
                    lastStatus = t.Result;
                    statusLoaded = true;
                    ShowServerStatus();
                }));
            });
        }

        void ShowServerStatus()
        {
            // There are three states: not loaded yet, loaded as null, or a real status. Both
            // servers up is green, with a player count when Online is not negative; one server up
            // is amber; neither up is red.
            ServerStatus s = lastStatus;
            if (!statusLoaded) { serverStatus.Text = Strings.T("srv.checking"); serverStatus.ForeColor = Palette.Muted; return; }
            if (s == null) { serverStatus.Text = Strings.T("srv.unknown"); serverStatus.ForeColor = Palette.Muted; return; }

            string text;
            if (s.LoginOnline && s.GameOnline)
            {
                text = s.Online >= 0 ? Strings.T("srv.online.count", s.Online) : Strings.T("srv.online");
                serverStatus.ForeColor = Palette.Green;
            }
            else if (s.LoginOnline || s.GameOnline)
            {
                text = Strings.T("srv.maintenance");
                serverStatus.ForeColor = Palette.Amber;
            }
            else
            {
                text = Strings.T("srv.offline");
                serverStatus.ForeColor = Palette.Red;
            }
            // An opening time in the future, compared with local time, is appended as day.month
            // hour:minute.
            if (s.LaunchAt.HasValue && s.LaunchAt.Value > DateTime.Now)
                text += Strings.T("srv.opens", s.LaunchAt.Value.ToString("dd.MM HH:mm"));
            serverStatus.Text = "●  " + text;
        }

        void ToggleLanguage()
        {
            // The choice is saved to settings before every caption is redrawn in the new language.
            Strings.Ru = !Strings.Ru;
            Settings.Set("lang", Strings.Ru ? "ru" : "en");
            ApplyTexts();
        }

        #endregion

        #region "Account panel"

        // Account panel: the list only ever shows the saved logins.
        void LoadAccounts(string login)
        {
            // A null login selects the first saved account, and an unknown login clears both
            // fields and the checkbox. Setting SelectedIndex raises SelectedIndexChanged, which is
            // what fills the fields through PickAccount.
            string[] saved = Account.Logins;
            accounts.BeginUpdate();
            accounts.Items.Clear();
            accounts.Items.AddRange(saved);
            accounts.EndUpdate();
            accEmpty.Visible = saved.Length == 0;

            int index = login == null ? (saved.Length > 0 ? 0 : -1) : IndexOfAccount(login);
            if (index >= 0) accounts.SelectedIndex = index;
            else { loginBox.Text = ""; passBox.Text = ""; remember.Checked = false; }
            forget.Enabled = accounts.SelectedIndex >= 0;
        }

        static int IndexOfAccount(string login)
        {
            // Searches the saved logins, not the list items, using a case-insensitive ordinal
            // comparison, so "Bob" finds "bob". Returns -1 when there is no match.
            return Array.FindIndex(Account.Logins, delegate(string l) { return string.Equals(l, login, StringComparison.OrdinalIgnoreCase); });
        }

        // The list is owner-drawn so the selection can glow gold like the rest
        // of the line: a solid grey highlight against a near-black panel is the
        // one control in this window that looked nothing like it.
        void DrawAccount(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when there is nothing to draw. The text starts 10 scaled units in, past
            // the 3-unit gold stripe, and long logins end in an ellipsis.
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush back = new SolidBrush(selected ? Palette.PanelHover : Palette.Raised))
                e.Graphics.FillRectangle(back, e.Bounds);
            if (selected)
                using (SolidBrush stripe = new SolidBrush(Palette.Gold))
                    e.Graphics.FillRectangle(stripe, e.Bounds.X, e.Bounds.Y, S(3), e.Bounds.Height);

            Rectangle text = new Rectangle(e.Bounds.X + S(10), e.Bounds.Y, e.Bounds.Width - S(12), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, (string)accounts.Items[e.Index], accounts.Font, text,
                selected ? Palette.GoldBright : Palette.TextBright,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // Selecting a row must fill in both fields. Nothing checks a saved
        // password: a mistake only comes back through the server's answer when
        // the player actually plays.
        bool savedPassword, syncing;
        /// <summary>
        /// When non-null, these replace the status and detail lines in RefreshView until the player
        /// edits a field.
        /// </summary>
        string accountStatus, accountDetail;
        /// <summary>
        /// True while a background login check runs. It blocks Play and keeps the play button off
        /// during WaitGame.
        /// </summary>
        bool checking;

        void PickAccount()
        {
            // syncing stops re-entry: writing loginBox.Text here fires TypedLogin, which would
            // reselect the row. It also keeps ClearAccountStatus from treating the fill as a
            // player edit. savedPassword records that the box now holds a stored password.
            forget.Enabled = accounts.SelectedIndex >= 0;
            if (accounts.SelectedIndex < 0 || syncing) return;

            syncing = true;
            string login = (string)accounts.SelectedItem;
            loginBox.Text = login;
            passBox.Text = Account.PasswordOf(login);
            remember.Checked = savedPassword = passBox.Text.Length > 0;
            syncing = false;
        }

        void TypedLogin()
        {
            if (syncing) return;
            syncing = true;
            // Trimmed input is matched case-insensitively, so "bob " selects "Bob". No match
            // deselects the row. A stored password replaces the box content. Otherwise the box is
            // cleared only if it held a stored password, so a password the player typed survives
            // login edits.
            string login = loginBox.Text.Trim();
            int index = IndexOfAccount(login);
            accounts.SelectedIndex = index;
            forget.Enabled = index >= 0;

            string saved = index >= 0 ? Account.PasswordOf(login) : "";
            if (saved.Length > 0)
            {
                passBox.Text = saved;
                remember.Checked = savedPassword = true;
            }
            else if (savedPassword)
            {
                passBox.Text = "";
                remember.Checked = savedPassword = false;
            }
            syncing = false;
        }

        void ForgetAccount()
        {
            // After confirmation the list reloads with no preferred login, selecting the first
            // remaining account or clearing the fields.
            if (accounts.SelectedIndex < 0) return;
            string login = (string)accounts.SelectedItem;
            if (MessageBox.Show(this, Strings.T("ask.forget", login), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Account.Forget(login);
            LoadAccounts(null);
        }

        // Cleared as soon as the player edits anything, but only when this
        // click did not cause the edit itself - filling the fields in from a
        // chosen account is the player's own doing, not something to undo.
        void ClearAccountStatus()
        {
            if (accountStatus == null || syncing) return;
            accountStatus = accountDetail = null;
            RefreshView();
        }

        /// <summary>
        /// RefreshView is called at once so the message appears even when the update timer is
        /// stopped.
        /// </summary>
        void ShowAccountStatus(string text, string more)
        {
            accountStatus = text;
            accountDetail = more;
            RefreshView();
        }

        void Play()
        {
            // The fields are captured before any background work, so edits made during the check
            // do not change what gets launched. With no login server resolved next to the
            // executable, the game is launched directly.
            if (!play.Enabled || checking) return;
            string exe = GameExe();
            string login = loginBox.Text.Trim();
            string password = passBox.Text;
            bool keep = remember.Checked;

            // Empty fields are the game's own business: it shows its own error.
            // The server can only be asked when there is a login to ask about.
            string host; int port;
            if (login.Length == 0 || password.Length == 0
                || !LoginCheck.LoginServer(Path.GetDirectoryName(exe), out host, out port))
            {
                Launch(exe, login, password, keep);
                return;
            }

            // Checking first stops a mistyped password from flashing the game
            // open for a split second, and turns a dead server into words the
            // player can act on instead of a blank window.
            checking = true;
            play.Enabled = false;
            ShowAccountStatus(Strings.T("chk.progress", login), "");
            Task.Run(delegate
            {
                string why;
                LoginCheck.Result r = LoginCheck.Check(host, port, login, password, out why);
                // A couple of quick retries before calling the world unreachable:
                // a dropped packet or a login server still booting says "no
                // connection" just as easily as a server that is really down.
                for (int i = 1; i <= 2 && r == LoginCheck.Result.Unreachable; i++)
                {
                    updater.Log("login check " + host + ":" + port + " failed: " + why + ", retrying");
                    Thread.Sleep(2000 * i);
                    r = LoginCheck.Check(host, port, login, password, out why);
                }
                updater.Log("login check " + host + ":" + port + ": " + r + (why.Length > 0 ? " (" + why + ")" : ""));
                return Tuple.Create(r, why);
            }).ContinueWith(delegate(Task<Tuple<LoginCheck.Result, string>> t)
            {
                BeginInvoke((Action)(() =>
                {
                    // Back on the UI thread, play depends only on the executable existing. A
                    // faulted task counts as Unreachable, with the exception message as the
                    // reason.
                    checking = false;
                    play.Enabled = File.Exists(exe);
                    LoginCheck.Result r = t.IsFaulted ? LoginCheck.Result.Unreachable : t.Result.Item1;
                    string why = t.IsFaulted ? t.Exception.GetBaseException().Message : t.Result.Item2;
                    switch (r)
                    {
                        case LoginCheck.Result.Ok:
                            // syncing is false here, so this clears the "checking" status before
                            // the game starts.
                            ClearAccountStatus();
                            Launch(exe, login, password, keep);
                            break;
                        case LoginCheck.Result.Unreachable:
                            // The game itself may still get through when the
                            // check does not, so the player can try anyway.
                            ShowAccountStatus(Strings.T("chk.unreachable"), why);
                            if (MessageBox.Show(this, Strings.T("ask.unreachable") + (why.Length > 0 ? "\n\n" + why : ""),
                                                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                                Launch(exe, login, password, keep);
                            break;
                        case LoginCheck.Result.WrongPassword:
                            ShowAccountStatus(Strings.T("chk.wrong"), "");
                            // Selecting the whole password lets the next keystroke replace it.
                            passBox.Focus(); passBox.SelectAll();
                            break;
                        case LoginCheck.Result.Blocked:
                            ShowAccountStatus(Strings.T("chk.blocked"), "");
                            break;
                        case LoginCheck.Result.RestrictedIp:
                            ShowAccountStatus(Strings.T("chk.ip"), "");
                            break;
                        case LoginCheck.Result.TooManyAttempts:
                            ShowAccountStatus(Strings.T("chk.attempts"), "");
                            break;
                        default:
                            ShowAccountStatus(Strings.T("chk.error"), why);
                            break;
                    }
                }));
            });
        }

        void Launch(string exe, string login, string password, bool keep)
        {
            // Credentials are saved before the game starts. Any exception from either step keeps
            // the window open with an error message, and only success closes it.
            try
            {
                Account.Save(login, password, keep);
                Account.StartGame(exe, login, password);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Strings.T("err.start", ex.Message), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        void OpenSite()
        {
            // The site itself remembers the language the player leaves with,
            // but the launcher can ask for one explicitly on the way in.
            string url = Updater.SiteFor(updater.Manifest);
            // The English hint is added only when the URL has no query string yet. A failure to
            // open a browser is ignored.
            if (!Strings.Ru && !url.Contains("?")) url += "/?lang=en";
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception) { }
        }

        void RestartAsAdmin()
        {
            try
            {
                // The runas verb asks for elevation, and the current directory is passed back as a
                // quoted --dir argument. Trim drops the leading space when RestartArgs is empty.
                // Declining the prompt throws Win32Exception, which leaves this window open.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                    (opts.RestartArgs() + " --dir \"" + updater.Root + "\"").Trim())
                { UseShellExecute = true, Verb = "runas" });
                Close();
            }
            catch (Win32Exception) { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Confirmation is asked only while files are downloading. Any other close cancels the
            // running update without asking, and Finished then returns early on the cancellation.
            if (worker != null && !worker.IsCompleted && updater.Phase == Phase.Download)
            {
                if (MessageBox.Show(this, Strings.T("ask.cancel"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { e.Cancel = true; return; }
            }
            if (cts != null) cts.Cancel();
            base.OnFormClosing(e);
        }
    }
}
