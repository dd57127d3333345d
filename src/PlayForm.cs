/*
 * Plays a video file through libVLC inside a Windows Forms window, with menu, context-menu and
 * keyboard commands for playback, volume, subtitles, snapshots, looping and full screen. The
 * constructor builds one media player factory, and each opened file gets a fresh player and media
 * object from it that StartPlayer wires to the event handlers. Player and media events arrive
 * through those handlers and reach the controls only through UISync, which queues each change onto
 * the form's thread. ReadyVideo gates most commands, CloseVideo and FreePlayer tear a video down,
 * and looping works by having the end-of-media event arm a timer that rebuilds the player on its
 * next tick.
 */
#region Imports

using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Declarations;
using Declarations.Players;
using Declarations.Media;
using Implementation;
using Declarations.Events;
using System.IO;
using System.Drawing.Imaging;
using System.Diagnostics;

#endregion

namespace MOVFilePlayer
{
    public partial class PlayForm : Form
    {
        #region Declarations

        /// <summary>
        /// Created once in the constructor and kept for the form's lifetime; players and media are
        /// made from it per video.
        /// </summary>
        private IMediaPlayerFactory m_factory;
        /// <summary>
        /// Per-video player, recreated by StartPlayer and released by FreePlayer; null means no
        /// video is open.
        /// </summary>
        private IDiskPlayer m_player;
        private IMediaFromFile m_media;

        /// <summary>
        /// Queues UI updates from the player's event handlers onto the form's thread.
        /// </summary>
        private static class UISync
        {
            /// <summary>
            /// Static, so it holds the object passed to the latest Init; Init must run before any
            /// Execute.
            /// </summary>
            private static ISynchronizeInvoke Sync;

            public static void Init(ISynchronizeInvoke sync)
            {
                Sync = sync;
            }

            /// <summary>
            /// BeginInvoke returns without waiting, so queued actions run later on the form's
            /// thread, in the order they were posted.
            /// </summary>
            public static void Execute(Action action)
            {
                Sync.BeginInvoke(action, null);
            }
        }

        #endregion

        #region Global Variables

        /// <summary>
        /// Set when a file opens and cleared by CloseVideo.
        /// </summary>
        private string cVideoFile = "";
        /// <summary>
        /// A non-empty value is one of the three conditions ReadyVideo checks to treat a video as
        /// loaded.
        /// </summary>
        private string cVideoFileName = "";

        /// <summary>
        /// True once the window has been fitted to the current video's size, so ResizeWindow acts
        /// once per video; CloseVideo clears it.
        /// </summary>
        private bool bResize = false;

        /// <summary>
        /// True only while trackBar_Scroll is applying a user seek; position events then leave the
        /// track bar thumb alone.
        /// </summary>
        private bool bScroll = false;

        /// <summary>
        /// Window state, border, form bounds and panel bounds saved on entering full screen and
        /// restored on leaving it.
        /// </summary>
        private FormWindowState formWindowState;
        private FormBorderStyle formBorderStyle;
        private Rectangle formBounds;
        private Rectangle playBounds;

        #endregion

        #region Form Construct

        public PlayForm()
        {
            InitializeComponent();

            try
            {
                // Options passed to libVLC: no interface, no on-screen display, no automatic
                // subtitle loading, and plugins loaded from a folder relative to the working
                // directory.
                string[] args =
                {
                    "-I",
                    "dummy",
                    "--ignore-config",
                    "--no-osd",
                    "--no-sub-autodetect-file",
                    "--disable-screensaver",
                    "--plugin-path=./plugins"
                };
                // A failure here shows an error and closes the form once it has loaded. The return
                // skips the icon setup below.
                m_factory = new MediaPlayerFactory(args, false, false);
                // Binds UISync to this form so later event handlers can post UI changes to it.
                UISync.Init(this);
            }
            catch
            {
                MessageBox.Show("Failed to init VLC.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Closing in Load rather than here lets the constructor finish; the form closes as
                // soon as it is shown.
                Load += (sender, e) => Close();
                return;
            }

            // The pause icon sits exactly over the play icon, and the code keeps only one of the
            // two visible at a time.
            pausePictureBox.Left = playPictureBox.Left;
            pausePictureBox.Top = playPictureBox.Top;

            pausePictureBox.Visible = false;
            playPictureBox.Visible = true;

            // Centres the logo in the client area before the form is first shown.
            PlayForm_Resize(null, null);
        }

        #endregion

        #region VLC Events

        /// <summary>
        /// Resets the seek bar and both time labels to zero; CloseVideo calls it for every
        /// teardown.
        /// </summary>
        private void InitControls()
        {
            trackBar.Value = 0;

            timeLabel.Text = "00:00:00.00";
            durationLabel.Text = "00:00:00.00";
        }

        private void Events_PlayerStopped(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Snaps the bar to its maximum and the time to the duration text, because the last
        /// position event may arrive before the real end.
        /// </summary>
        private void Events_MediaEnded(object sender, EventArgs e)
        {
            try
            {
                UISync.Execute(() => this.trackBar.Value = this.trackBar.Maximum);
                UISync.Execute(() => this.timeLabel.Text = this.durationLabel.Text);

                UISync.Execute(() => this.playPictureBox.Visible = true);
                UISync.Execute(() => this.pausePictureBox.Visible = false);

                // With looping on, this enables the timer, whose tick rebuilds the player on the
                // UI thread about a second later, instead of restarting from inside this handler.
                if (loopPlaybackToolStripMenuItem.Checked)
                {
                    UISync.Execute(() => this.timer.Enabled = true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// TimeSpan formatting gives hours, minutes, seconds and any fraction; for example 83500 ms
        /// becomes 00:01:23.5000000.
        /// </summary>
        private void Events_TimeChanged(object sender, MediaPlayerTimeChanged e)
        {
            try
            {
                UISync.Execute(() => this.timeLabel.Text = TimeSpan.FromMilliseconds(e.NewTime).ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the seek bar and the play/pause icons in step with the player, and gives the
        /// window a later chance to fit the video.
        /// </summary>
        private void Events_PlayerPositionChanged(object sender, MediaPlayerPositionChanged e)
        {
            try
            {
                // Position is a fraction of the length, so 0.37 becomes 37 on the 0 to 100 bar;
                // values outside the bar's range are dropped.
                int nValue = (int)(e.NewPosition * 100);
                if (nValue < trackBar.Minimum || nValue > trackBar.Maximum)
                {
                    return;
                }

                // While the user is dragging the bar, the thumb is left where the user put it.
                if (!bScroll)
                {
                    UISync.Execute(() => this.trackBar.Value = nValue);
                }

                // Reading IsPlaying here re-syncs the icons after any command, including a resume
                // that set the play icon.
                if (m_player.IsPlaying)
                {
                    UISync.Execute(() => this.playPictureBox.Visible = false);
                    UISync.Execute(() => this.pausePictureBox.Visible = true);

                    UISync.Execute(() => this.logoPictureBox.Visible = false);
                }
                else
                {
                    UISync.Execute(() => this.playPictureBox.Visible = true);
                    UISync.Execute(() => this.pausePictureBox.Visible = false);
                }

                // bResize turns this into a no-op once the window has been fitted.
                ResizeWindow(0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fits the window to the video once per file, shrinking oversized video to the primary
        /// screen's working area while keeping its aspect ratio.
        /// </summary>
        private void ResizeWindow(uint stream)
        {
            if (!bResize)
            {
                // A zero width or height means the size is not known yet; bResize stays false so a
                // later state or position event retries.
                Size size = m_player.GetVideoSize(stream);

                if (size.Width > 0 && size.Height > 0)
                {
                    bResize = true;

                    // Room left for the video after subtracting the menu, control panel and
                    // borders, which take up the difference between form size and panel size.
                    int workWidth = Screen.PrimaryScreen.WorkingArea.Width - (this.Width - playPanel.Width);
                    int workHeight = Screen.PrimaryScreen.WorkingArea.Height - (this.Height - playPanel.Height);

                    if (workWidth > 0 && workHeight > 0)
                    {
                        // The smaller of the two scale factors is applied to both sides. For
                        // example, 1920x1080 into 1264x900 gives scaleX 0.658 and scaleY 0.833, so
                        // the width becomes 1264 and the height 711.
                        if (size.Width > workWidth || size.Height > workHeight)
                        {
                            float scaleX = (float)workWidth / size.Width;
                            float scaleY = (float)workHeight / size.Height;

                            if (scaleY > scaleX)
                            {
                                size.Width  = workWidth;
                                size.Height = (int)(size.Height * scaleX);
                            }
                            else
                            {
                                size.Height = workHeight;
                                size.Width  = (int)(size.Width * scaleY);
                            }
                        }
                    }

                    // Fails only when the working area left no room at all, since the scaling
                    // above otherwise fits the size; that case falls through to filling the whole
                    // working area.
                    if (size.Width <= workWidth && size.Height <= workHeight)
                    {
                        // The panel is pinned to top-left while its bounds and the client size
                        // change, then anchored on all sides again so it follows later resizes.
                        UISync.Execute(() => playPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left);
                        UISync.Execute(() => playPanel.SetBounds(0, menuStrip.Height, size.Width, size.Height));
                    
                        UISync.Execute(() => SetClientSizeCore(size.Width, size.Height + menuStrip.Height + controlPanel.Height));
                    
                        UISync.Execute(() => playPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                                       | AnchorStyles.Left | AnchorStyles.Right);
                        // Centres the resized form in the primary screen's working area, offset by
                        // that area's top-left corner.
                        UISync.Execute(() => Location = new System.Drawing.Point((Screen.PrimaryScreen.WorkingArea.Width - this.Width) / 2 + Screen.PrimaryScreen.WorkingArea.Left,
                                                                                 (Screen.PrimaryScreen.WorkingArea.Height - this.Height) / 2 + Screen.PrimaryScreen.WorkingArea.Top));
                    }
                    else
                    {
                        UISync.Execute(() => SetBounds(Screen.PrimaryScreen.WorkingArea.Left, Screen.PrimaryScreen.WorkingArea.Top,
                                       Screen.PrimaryScreen.WorkingArea.Width, Screen.PrimaryScreen.WorkingArea.Height));
                    }
                }
            }
        }

        /// <summary>
        /// Fitting the window when playback starts avoids waiting for the first position event.
        /// </summary>
        private void Events_StateChanged(object sender, MediaStateChange e)
        {
            if (!bResize && e.NewState == MediaState.Playing)
            {
                ResizeWindow(0);
            }
        }

        private void Events_DurationChanged(object sender, MediaDurationChange e)
        {
            try
            {
                UISync.Execute(() => this.durationLabel.Text = TimeSpan.FromMilliseconds(e.NewDuration).ToString());
            }
            catch
            {
            }
        }

        #endregion

        #region VLC Control

        private void PlayForm_Activated(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Full teardown on close also leaves full screen and releases the player and media.
        /// </summary>
        private void PlayForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            CloseVideo();
        }

        /// <summary>
        /// Stops and disposes the player, then disposes the media, each inside its own try so a
        /// failure on the player does not keep the media from being released.
        /// </summary>
        private void FreePlayer()
        {
            if (m_player != null)
            {
                try
                {
                    m_player.Stop();
                    m_player.Dispose();
                    m_player = null;
                }
                catch
                {
                }
            }

            if (m_media != null)
            {
                try
                {
                    m_media.Dispose();
                    m_media = null;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the form to its no-video state: leaves full screen first so the saved window
        /// bounds are restored, clears the file and flags, shows the logo and play icon, and frees
        /// the player last.
        /// </summary>
        private void CloseVideo()
        {
            if (fullScreenToolStripMenuItem.Checked)
            {
                fullScreenToolStripMenuItem_Click(null, null);
            }

            Text = "MOV File Player - www.media-viewer.example";

            cVideoFile = "";
            cVideoFileName = "";

            bResize = false;
            bScroll = false;

            pausePictureBox.Visible = false;
            playPictureBox.Visible = true;
            if (!logoPictureBox.Visible)
            {
                logoPictureBox.Visible = true;
            }

            InitControls();

            FreePlayer();
        }

        /// <summary>
        /// Builds a player for the file last chosen in openFileDialog, so replays from the timer or
        /// after the media has ended reuse that same path.
        /// </summary>
        private bool StartPlayer()
        {
            try
            {
                m_player = m_factory.CreatePlayer<IDiskPlayer>();
                try
                {
                    // Deinterlacing is optional, so a failure here is swallowed and does not abort
                    // playback.
                    m_player.Deinterlace.Enabled = true;
                }
                catch
                {
                }

                // Handlers are attached before Open and Play so no early event is missed.
                m_player.Events.PlayerPositionChanged += Events_PlayerPositionChanged;
                m_player.Events.TimeChanged += Events_TimeChanged;
                m_player.Events.MediaEnded += Events_MediaEnded;
                m_player.Events.PlayerStopped += Events_PlayerStopped;

                // Rendering goes into the play panel's native window.
                m_player.WindowHandle = playPanel.Handle;

                m_media = m_factory.CreateMedia<IMediaFromFile>(openFileDialog.FileName);

                m_media.Events.DurationChanged += Events_DurationChanged;
                m_media.Events.StateChanged += Events_StateChanged;

                // Passes null as the subtitle file before opening; a subtitle can be added
                // afterwards through addSubtitleFileToolStripMenuItem_Click.
                m_player.SetSubtitleFile(null);

                m_player.Open(m_media);
                m_media.Parse(true);
                m_player.Play();

                return true;
            }
            catch
            {
                // On failure the caller decides the cleanup; OpenVideo calls CloseVideo, which
                // releases whatever was already created.
                MessageBox.Show("Failed to play video.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Cancelling the dialog leaves the current video as it was; only a confirmed choice closes
        /// it and starts the new one.
        /// </summary>
        private void OpenVideo()
        {
            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            CloseVideo();
            logoPictureBox.Visible = false;

            // The file name fields are set only on success, so ReadyVideo stays false after a
            // failed open.
            if (StartPlayer())
            {
                cVideoFile = openFileDialog.FileName;
                cVideoFileName = Path.GetFileName(openFileDialog.FileName);
                Text = cVideoFileName;
            }
            else
            {
                CloseVideo();
            }
        }

        /// <summary>
        /// A video counts as ready only when a name is set and both the player and the media exist.
        /// </summary>
        private bool ReadyVideo()
        {
            if (cVideoFileName == "" || m_player == null || m_media == null)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Turns a drag of the bar into a seek: bar value 25 becomes position 0.25.
        /// </summary>
        private void trackBar_Scroll(object sender, EventArgs e)
        {
            if (!ReadyVideo())
            {
                return;
            }
            
            // bScroll guards against re-entry and tells position events not to move the thumb
            // during the seek.
            if (bScroll)
            {
                return;
            }
            bScroll = true;

            try
            {
                try
                {
                    m_player.Position = (float)trackBar.Value / 100;
                }
                catch
                {
                }
            }
            finally
            {
                bScroll = false;
            }

            // Updates the time label at once instead of waiting for the next time event.
            showTime();
        }

        /// <summary>
        /// Reads the player's current time and shows it in the same format as Events_TimeChanged;
        /// errors, such as having no player, are ignored.
        /// </summary>
        private void showTime()
        {
            try
            {
                timeLabel.Text = TimeSpan.FromMilliseconds(m_player.Time).ToString();
            }
            catch
            {
            }
        }

        private void showPosition()
        {
            try
            {
                int nValue = (int)(m_player.Position * 100);
                if (nValue >= trackBar.Minimum && nValue <= trackBar.Maximum && nValue != trackBar.Value)
                {
                    trackBar.Value = nValue;
                }
            }
            catch
            {
            }
        }

        private void openVideoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OpenVideo();
        }

        private void closeVideoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CloseVideo();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Shortcut letters in either case; KeyPreview on the form lets these keys arrive before
        /// child controls see them, and '=' and '_' trigger the same volume actions as '+' and '-'.
        /// </summary>
        private void PlayForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 'p' || e.KeyChar == 'P')
            {
                playPauseToolStripMenuItem_Click(null, null);
            }
            if (e.KeyChar == 's' || e.KeyChar == 'S')
            {
                stopToolStripMenuItem_Click(null, null);
            }
            if (e.KeyChar == 'm' || e.KeyChar == 'M')
            {
                muteUnmuteToolStripMenuItem_Click(null, null);
            }
            if (e.KeyChar == '+' || e.KeyChar == '=')
            {
                increaseVolumeToolStripMenuItem_Click(null, null);
            }
            if (e.KeyChar == '-' || e.KeyChar == '_')
            {
                decreaseVolumeToolStripMenuItem_Click(null, null);
            }
            if (e.KeyChar == 't' || e.KeyChar == 'T')
            {
                takeSnapshotButton_Click(null, null);
            }
            if (e.KeyChar == 'f' || e.KeyChar == 'F')
            {
                fullScreenToolStripMenuItem_Click(null, null);
            }
        }

        /// <summary>
        /// Three-way toggle: with nothing loaded it opens a file, after the end it rebuilds the
        /// player to replay from the start, after a stop it plays, and otherwise it pauses.
        /// </summary>
        private void playPauseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!ReadyVideo())
            {
                OpenVideo();
                return;
            }

            if (m_media.State == MediaState.Ended)
            {
                // The ended player is replaced instead of being played again, using the same file.
                FreePlayer();
                StartPlayer();

                playPictureBox.Visible = false;
                pausePictureBox.Visible = true;
            }
            else if (m_media.State == MediaState.Stopped)
            {
                m_player.Play();

                playPictureBox.Visible = false;
                pausePictureBox.Visible = true;
            }
            else
            {
                // This branch is taken whether the media is playing or paused; the position
                // handler later corrects the icons from IsPlaying.
                if (m_player.CanPause)
                {
                    m_player.Pause();
                }

                showTime();

                playPictureBox.Visible = true;
                pausePictureBox.Visible = false;
            }
        }

        private void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!ReadyVideo())
            {
                return;
            }

            // Stop is a full close: the player and media are released and the window returns to
            // the logo.
            CloseVideo();
        }

        private void muteUnmuteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!ReadyVideo())
            {
                return;
            }

            m_player.ToggleMute();
        }

        private void increaseVolumeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!ReadyVideo())
            {
                return;
            }
            
            // The property is read, increased by one and written back; each press moves the volume
            // by one step.
            m_player.Volume++;
        }

        private void decreaseVolumeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!ReadyVideo())
            {
                return;
            }
            
            m_player.Volume--;
        }

        /// <summary>
        /// Toggles full screen, keeping the menu bar item and the context menu item checked alike.
        /// </summary>
        private void fullScreenToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                fullScreenToolStripMenuItem.Checked = !fullScreenToolStripMenuItem.Checked;
                fullScreenToolStripMenuItem1.Checked = fullScreenToolStripMenuItem.Checked;

                if (fullScreenToolStripMenuItem.Checked)
                {
                    formWindowState  = this.WindowState;
                    formBorderStyle  = this.FormBorderStyle;
                    formBounds       = this.Bounds;
                    playBounds       = this.playPanel.Bounds;

                    // Set to Normal first so the Bounds assignment that follows applies to the
                    // window itself.
                    WindowState = FormWindowState.Normal;
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                    Bounds = Screen.PrimaryScreen.Bounds;

                    // Menu and controls are hidden so the panel can cover the whole screen.
                    this.menuStrip.Visible = false;
                    this.controlPanel.Visible = false;

                    playPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                    playPanel.Bounds = this.Bounds;
                    playPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                                     | AnchorStyles.Left | AnchorStyles.Right;
                }
                else
                {
                    this.WindowState = formWindowState;
                    this.FormBorderStyle = formBorderStyle;
                    this.Bounds = formBounds;

                    this.menuStrip.Visible = true;
                    this.controlPanel.Visible = true;

                    // The restored panel height is client height minus menu and control panel;
                    // with a 561-pixel client, a 25-pixel menu and a 50-pixel panel that is 486.
                    playPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                    playPanel.Top = playBounds.Top;
                    playPanel.Left = playBounds.Left;
                    playPanel.Width = this.ClientSize.Width;
                    playPanel.Height = this.ClientSize.Height 
                                     - this.menuStrip.Height
                                     - this.controlPanel.Height;
                    playPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom
                                     | AnchorStyles.Left | AnchorStyles.Right;
                }
                // Re-centres the logo for the new client size.
                PlayForm_Resize(null, null);
            }
            catch
            {
            }
        }

        private void homepageToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Mono cannot hand an address to the desktop, so on Unix it goes to xdg-open.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start("xdg-open", "http://www.media-viewer.example");
            }
            else
            {
                // Elsewhere the address is passed straight to Process.Start to open in the default
                // handler.
                Process.Start("http://www.media-viewer.example");
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Name: MOV File Player\nLicense: Freeware\nHomepage: www.media-viewer.example" 
                + "\n\nName: nVLC\nLicense: GPL3\nHomepage: www.codeproject.com/Articles/109639/nVLC"
                + "\n\nName: libVLC and libVLCcore\nLicense: LGPL\nHomepage: www.videolan.org", "About",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Escape only leaves full screen; it has no effect in a normal window.
        /// </summary>
        private void PlayForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (fullScreenToolStripMenuItem.Checked && e.KeyCode == Keys.Escape)
            {
                fullScreenToolStripMenuItem_Click(null, null);
            }
        }

        /// <summary>
        /// Needs a loaded video; cancelling the dialog changes nothing.
        /// </summary>
        private void addSubtitleFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!ReadyVideo())
            {
                return;
            }
            
            if (subtitleOpenFileDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            m_player.SetSubtitleFile(subtitleOpenFileDialog.FileName);
        }

        /// <summary>
        /// Clicking the video area acts like Play/Pause, so with no video it opens the file dialog.
        /// </summary>
        private void fillPictureBox_Click(object sender, EventArgs e)
        {
            playPauseToolStripMenuItem_Click(null, null);
        }

        private Image resizeImage(int newWidth, int newHeight, string stPhotoPath)
        {
            try
            {
                Image imgPhoto = Image.FromFile(stPhotoPath);

                int sourceWidth = imgPhoto.Width;
                int sourceHeight = imgPhoto.Height;

                if (sourceWidth < sourceHeight)
                {
                    int i = newWidth;
                    newWidth = newHeight;
                    newHeight = i;
                }

                int sourceX = 0;
                int sourceY = 0;
                int destX = 0;
                int destY = 0;

                float nPercent = 0;
                float nPercentW = 0;
                float nPercentH = 0;

                nPercentW = (float)newWidth / sourceWidth;
                nPercentH = (float)newHeight / sourceHeight;

                if (nPercentH < nPercentW)
                {
                    nPercent = nPercentH;
                    destX = System.Convert.ToInt16((newWidth - (sourceWidth * nPercent)) / 2);
                }
                else
                {
                    nPercent = nPercentW;
                    destY = System.Convert.ToInt16((newHeight - (sourceHeight * nPercent)) / 2);
                }

                int destWidth = (int)(sourceWidth * nPercent);
                int destHeight = (int)(sourceHeight * nPercent);

                Bitmap bmPhoto = new Bitmap(newWidth, newHeight,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                bmPhoto.SetResolution(imgPhoto.HorizontalResolution, imgPhoto.VerticalResolution);

                Graphics grPhoto = System.Drawing.Graphics.FromImage(bmPhoto);
                grPhoto.Clear(Color.Black);
                grPhoto.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                grPhoto.DrawImage(imgPhoto,
                    new Rectangle(destX, destY, destWidth, destHeight),
                    new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight),
                    GraphicsUnit.Pixel);

                grPhoto.Dispose();
                imgPhoto.Dispose();
                return bmPhoto;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Saves the current frame as a JPEG chosen by the user, pausing first so the saved frame
        /// matches what is shown.
        /// </summary>
        private void takeSnapshotButton_Click(object sender, EventArgs e)
        {
            if (!ReadyVideo())
            {
                return;
            }

            m_player.GetVideoSize(0);
            if (m_media.State == MediaState.Playing)
            {
                if (m_player.CanPause)
                {
                    m_player.Pause();
                }

                playPictureBox.Visible = true;
                pausePictureBox.Visible = false;
            }

            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.DefaultExt = "jpg";
            saveDialog.Filter = "JPG Images (*.jpg)|*.jpg";
            if (saveDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            string strSaveFile = saveDialog.FileName;

            if (File.Exists(strSaveFile))
            {
                // Any answer but Yes, whether No or Cancel, aborts; an existing file that cannot
                // be deleted also aborts.
                if (MessageBox.Show("File \"" + strSaveFile + "\" already exists, do you want to overwrite it?", "Question",
                    System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }
                try
                {
                    File.Delete(strSaveFile);
                }
                catch
                {
                }
                if (File.Exists(strSaveFile))
                {
                    MessageBox.Show("Failed to overwrite.", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
                        
            // GetTempFileName creates an empty file; it is deleted and the name's extension
            // swapped to .png so the snapshot is written under a fresh name.
            string tmpFile = Path.GetTempFileName();
            try
            {
                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }
            catch
            {
            }
            tmpFile = tmpFile.Replace(".tmp", ".png");
            
            try
            {
                // The player writes the frame to the temporary PNG, which is then re-encoded as
                // JPEG at quality 90.
                m_player.TakeSnapShot(0, tmpFile);

                // First throws if no JPEG encoder is installed; the catch below shows that error.
                ImageCodecInfo jpgEncoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                EncoderParameters param = new EncoderParameters
                {
                    Param = new[] { new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)90) }
                };

                // Image.FromFile keeps the file open until disposed, so the using block lets the
                // finally delete the temporary file.
                using (Image image = Image.FromFile(tmpFile))
                {
                    image.Save(strSaveFile, jpgEncoder, param);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally
            {
                try
                {
                    if (File.Exists(tmpFile))
                    {
                        File.Delete(tmpFile);
                    }
                }
                catch
                {
                }
            }
            // Success is judged only by whether the target file now exists.
            if (File.Exists(strSaveFile))
            {
                MessageBox.Show("Screenshot has been saved to file \"" + strSaveFile + "\"", "Information",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Failed to take a screenshot", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Form Events

        /// <summary>
        /// Centres the logo in the client area; its coordinates are relative to the play panel, so
        /// the panel's top is subtracted. For a 784x561 client and a 128-pixel logo the result is
        /// (328, 192).
        /// </summary>
        private void PlayForm_Resize(object sender, EventArgs e)
        {
            try
            {
                logoPictureBox.Location = new System.Drawing.Point((this.ClientSize.Width - logoPictureBox.Width) / 2,
                                                                   (this.ClientSize.Height - logoPictureBox.Height) / 2 - logoPictureBox.Parent.Top);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps both loop items checked alike; Events_MediaEnded reads the menu bar item.
        /// </summary>
        private void loopPlaybackToolStripMenuItem_Click(object sender, EventArgs e)
        {
            loopPlaybackToolStripMenuItem.Checked = !loopPlaybackToolStripMenuItem.Checked;
            loopPlaybackToolStripMenuItem1.Checked = loopPlaybackToolStripMenuItem.Checked;
        }

        /// <summary>
        /// Fires one designer-set second after a looped video ends and rebuilds the player from the
        /// start; if the video was closed meanwhile, nothing restarts.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (ReadyVideo())
                {
                    FreePlayer();
                    StartPlayer();
                }
            }
            finally
            {
                // Disabled in finally so the timer fires once per ending even if the restart
                // throws.
                timer.Enabled = false;
            }
        }

        #endregion
    }
}
