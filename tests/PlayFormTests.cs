/*
 * Drives a shown PlayForm through its menu items, key presses and track bar, and checks what the
 * form shows and what the libVLC player behind it does. Private fields and protected handlers are
 * reached by reflection through Ui. Each test runs inside Ui.Run, which supplies the form and a
 * Dialogs object. File names queued in dialogs.Files answer the next file dialog, and every
 * message box text is collected in dialogs.Messages. OpenSample queues sample.mov, clicks Open and
 * waits for the pause picture, so most tests begin with the sample playing. Checks that depend on
 * playback poll with WaitFor, which pumps the form's messages while it waits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Declarations;
using Declarations.Media;
using Declarations.Players;
using Xunit;
using static MOVFilePlayer.Tests.Ui;

namespace MOVFilePlayer.Tests
{
    public class PlayFormTests
    {
        /// <summary>
        /// The state of a form with no video open: the default title, the logo and play pictures
        /// shown, the pause picture hidden, both times at zero and no player; checked at start and
        /// after Stop or Close Video.
        /// </summary>
        private static void AssertClosed(PlayForm form)
        {
            Assert.Equal("MOV File Player - www.media-viewer.example", form.Text);
            Assert.True(Get<PictureBox>(form, "logoPictureBox").Visible);
            Assert.True(Get<PictureBox>(form, "playPictureBox").Visible);
            Assert.False(Get<PictureBox>(form, "pausePictureBox").Visible);
            Assert.Equal("00:00:00.00", Get<Label>(form, "timeLabel").Text);
            Assert.Equal("00:00:00.00", Get<Label>(form, "durationLabel").Text);
            Assert.Null(Player(form));
        }

        /// <summary>
        /// Reads the form's private m_player field, which is null whenever no video is open.
        /// </summary>
        private static IDiskPlayer Player(PlayForm form)
        {
            return Get<IDiskPlayer>(form, "m_player");
        }

        /// <summary>
        /// The LibVLCSharp player behind the wrapper's, for what the wrapper does not read back.
        /// </summary>
        private static LibVLCSharp.Shared.MediaPlayer Vlc(PlayForm form)
        {
            // Reads the wrapper's own private m_player field, so Player(form) must not be null
            // here; Get would fail on a null target.
            return Get<LibVLCSharp.Shared.MediaPlayer>(Player(form), "m_player");
        }

        private static void Key(PlayForm form, char key)
        {
            // Calls the form's protected OnKeyPress as a typed character would, so the form's key
            // handling runs whether or not it has focus.
            Raise(form, "OnKeyPress", new KeyPressEventArgs(key));
        }

        [Fact]
        public void Starts()
        {
            Run((form, dialogs) =>
            {
                AssertClosed(form);
                Assert.NotNull(Get<PictureBox>(form, "logoPictureBox").Image);
                Assert.NotNull(Get<object>(form, "m_factory"));
                Assert.Empty(dialogs.Messages);
            });
        }

        [Fact]
        public void StartEndsCleanlyWhenLibVlcFailsToLoad()
        {
            // An empty libvlc.so found first stands for a player library that cannot be loaded.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "no-libvlc");
            // This directory is put first in the library search path below, so the zero-byte
            // libvlc.so in it is found before the real one.
            Directory.CreateDirectory(dir);
            File.WriteAllText(System.IO.Path.Combine(dir, "libvlc.so"), "");
            // Runs the built program as a separate mono process, because the failure must happen
            // at that program's start and the test needs its exit code.
            var start = new ProcessStartInfo("mono", "\"" + Ui.Path("MOVFilePlayer.exe") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["LD_LIBRARY_PATH"] = dir;
            using (Process player = Process.Start(start))
            {
                // Clicks OK on the "Failed to init VLC." message box.
                Process.Start("timeout", "30 xdotool search --sync --name ^OK$ mousemove --window %1 5 5 click 1").WaitForExit();
                // The program gets thirty seconds to end after OK is clicked; if it has not ended,
                // it is killed so it cannot outlive the test, and the assertion below still fails.
                bool ended = player.WaitForExit(30000);
                if (!ended)
                {
                    player.Kill();
                }
                Assert.True(ended, "the program did not end");
                // Exit code 0 means the failed load was reported and the program then ended
                // normally.
                Assert.Equal(0, player.ExitCode);
            }
        }

        [Fact]
        public void AboutShowsMessage()
        {
            Run((form, dialogs) =>
            {
                Click(form, "aboutToolStripMenuItem");
                // The About item shows exactly one message box, whose text begins with the
                // program's name, and leaves the form open.
                Assert.StartsWith("Name: MOV File Player", Assert.Single(dialogs.Messages));
                Assert.True(form.Visible);
            });
        }

        [Fact]
        public void ExitClosesAndReleasesPlayer()
        {
            Run((form, dialogs) =>
            {
                OpenSample(form, dialogs);
                // With a video playing, Exit disposes the form and leaves its player field null.
                Click(form, "exitToolStripMenuItem");
                Assert.True(form.IsDisposed);
                Assert.Null(Player(form));
            });
        }

        [Fact]
        public void OpensAndPlays()
        {
            Run((form, dialogs) =>
            {
                OpenSample(form, dialogs);
                // Opening sets the title to the file name and hides the logo.
                Assert.Equal("sample.mov", form.Text);
                Assert.False(Get<PictureBox>(form, "logoPictureBox").Visible);
                // The sample lasts between four and five seconds, so its duration, in the
                // 00:00:00.00 layout, starts 00:00:04.
                WaitFor(() => Get<Label>(form, "durationLabel").Text.StartsWith("00:00:04"), "the duration");
                // A value above 10 shows that the track bar follows playback; at the end it
                // reaches 100, as PlayPauseAndReplayAfterEnd checks.
                WaitFor(() => Get<TrackBar>(form, "trackBar").Value > 10, "the track bar to move");
                Assert.NotEqual("00:00:00.00", Get<Label>(form, "timeLabel").Text);
                var panel = Get<Panel>(form, "playPanel");
                // The panel takes the size of the sample's 320 by 240 video.
                Assert.Equal(new Size(320, 240), panel.Size);

                // The picture shows in the panel, above the black picture box that fills it.
                Rectangle area = panel.RectangleToScreen(panel.ClientRectangle);
                // Copies the panel's area of the screen; a centre pixel that is not pure black
                // shows that libVLC drew video there, not just the black picture box.
                using (var screen = new Bitmap(area.Width, area.Height))
                {
                    using (Graphics graphics = Graphics.FromImage(screen))
                    {
                        graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                    }
                    Assert.NotEqual(Color.Black.ToArgb(), screen.GetPixel(area.Width / 2, area.Height / 2).ToArgb());
                }
            });
        }

        [Fact]
        public void WithoutVideoOnlyPlayActsAndAsksForFile()
        {
            Run((form, dialogs) =>
            {
                // The stop, mute, volume up, volume down and snapshot keys must do nothing and
                // show no message while nothing is open.
                foreach (char key in "sm+-t")
                {
                    Key(form, key);
                }
                Assert.Empty(dialogs.Messages);
                AssertClosed(form);

                // With no video open, p asks for a file through the open dialog and then plays it;
                // the queued sample answers that dialog.
                dialogs.Files.Enqueue(Sample);
                Key(form, 'p');
                // The player exists only after the file is chosen, hence the null check before
                // IsPlaying.
                WaitFor(() => Player(form) != null && Player(form).IsPlaying, "the chosen file to play");
                Assert.Equal("sample.mov", form.Text);
            });
        }

        [Fact]
        public void PlayPauseAndReplayAfterEnd()
        {
            Run((form, dialogs) =>
            {
                OpenSample(form, dialogs);
                var play = Get<PictureBox>(form, "playPictureBox");
                var pause = Get<PictureBox>(form, "pausePictureBox");

                // p toggles playback: while the sample plays it pauses it, and the play picture
                // replaces the pause picture.
                Key(form, 'p');
                // Paused is read from the media's state, which libVLC changes on its own threads,
                // so the test waits for it.
                WaitFor(() => Get<IMediaFromFile>(form, "m_media").State == MediaState.Paused, "the pause");
                Assert.True(play.Visible && !pause.Visible);
                Key(form, 'p');
                WaitFor(() => Player(form).IsPlaying && pause.Visible, "playback to resume");

                // Keeps the player that reaches the end so the test can tell later whether it has
                // been replaced.
                IDiskPlayer ended = Player(form);
                WaitFor(() => Get<IMediaFromFile>(form, "m_media").State == MediaState.Ended, "the end");
                // At the end the track bar sits at 100, and the time label then matches the
                // duration label.
                WaitFor(() => play.Visible && Get<TrackBar>(form, "trackBar").Value == 100, "the end to show");
                Assert.Equal(Get<Label>(form, "durationLabel").Text, Get<Label>(form, "timeLabel").Text);
                // Without Loop Playback nothing restarts by itself.
                Wait(1.5);
                // After a second and a half of pumping, the form still holds the same player, so
                // reaching the end did not reopen the file.
                Assert.Same(ended, Player(form));

                Key(form, 'p');
                // p after the end makes a new player at once, before any message is pumped, and
                // that player plays the file again.
                Assert.NotSame(ended, Player(form));
                WaitFor(() => Player(form).IsPlaying && pause.Visible, "the replay");
            });
        }

        [Fact]
        public void StopAndCloseGoBackToLogo()
        {
            Run((form, dialogs) =>
            {
                OpenSample(form, dialogs);
                // Both s and Close Video bring the form back to exactly the state it starts in,
                // with no player.
                Key(form, 's');
                AssertClosed(form);

                OpenSample(form, dialogs);
                Click(form, "closeVideoToolStripMenuItem");
                AssertClosed(form);
            });
        }

        [Fact]
        public void TrackBarSeeks()
        {
            Run((form, dialogs) =>
            {
                OpenSample(form, dialogs);
                var trackBar = Get<TrackBar>(form, "trackBar");
                // Waiting past 60 makes a jump to 10 a move that playback alone cannot produce.
                WaitFor(() => trackBar.Value >= 60, "the track bar past 60");
                // Back, where playing on cannot take it.
                trackBar.Value = 10;
                // The form is made to handle Scroll as a drag of the thumb would; the seek is then
                // waited for, first in Position, which runs from 0 to 1, and then in the time
                // label.
                Raise(trackBar, "OnScroll", EventArgs.Empty);
                // A Position under 0.3 shows it moved back from 0.6 or later; the time label then
                // reads under one second.
                WaitFor(() => Player(form).Position < 0.3f, "the seek");
                WaitFor(() => Get<Label>(form, "timeLabel").Text.StartsWith("00:00:00."), "the time after the seek");
            });
        }

        [Fact]
        public void AddsSubtitleFile()
        {
            Run((form, dialogs) =>
            {
                OpenSample(form, dialogs);
                // Spu is libVLC's selected subtitle track and is -1 while none is selected, so the
                // sample starts without one.
                Assert.Equal(-1, Vlc(form).Spu);
                // The queued .srt answers the file dialog that Add Subtitle File opens; the track
                // appears later, which is why the test waits for it.
                dialogs.Files.Enqueue(Ui.Path("sample.srt"));
                Click(form, "addSubtitleFileToolStripMenuItem");
                WaitFor(() => Vlc(form).Spu != -1, "the subtitle track");
            });
        }

        [Fact]
        public void TakesSnapshotAndAsksBeforeOverwriting()
        {
            // A fixed temp file, deleted first so that the first snapshot is not met by the
            // overwrite question.
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "snapshot-test.jpg");
            File.Delete(file);
            Run((form, dialogs) =>
            {
                OpenSample(form, dialogs);
                dialogs.Files.Enqueue(file);
                // t takes the snapshot through a save dialog; afterwards the play picture shows,
                // as it does while paused.
                Key(form, 't');
                Assert.True(Get<PictureBox>(form, "playPictureBox").Visible);
                // The confirmation must be the last message shown.
                Assert.Equal("Screenshot has been saved to file \"" + file + "\"", dialogs.Messages.Last());
                using (Image image = Image.FromFile(file))
                {
                    // A .jpg name gives a JPEG in the video's own 320 by 240 size.
                    Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                    Assert.Equal(new Size(320, 240), image.Size);
                }

                // Three bytes of text make the file exist for the second snapshot; Dialogs answers
                // Yes to the overwrite question, and the new JPEG, which starts FF D8, replaces
                // the text.
                File.WriteAllText(file, "old");
                dialogs.Files.Enqueue(file);
                Key(form, 't');
                Assert.Contains("File \"" + file + "\" already exists, do you want to overwrite it?", dialogs.Messages);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(file).Take(2));
            });
            File.Delete(file);
        }

        [Fact]
        public void LoopPlaybackPlaysAgainAfterEnd()
        {
            Run((form, dialogs) =>
            {
                // Loop Playback is switched on before opening; at the end a new player is made and
                // plays, so the loop shows up as a player other than the first.
                Click(form, "loopPlaybackToolStripMenuItem");
                OpenSample(form, dialogs);
                IDiskPlayer first = Player(form);
                WaitFor(() => Player(form) != first && Player(form).IsPlaying, "the sample to play again");
            });
        }

        [Fact]
        public void FullScreenOnAndOff()
        {
            Run((form, dialogs) =>
            {
                OpenSample(form, dialogs);
                // The window is given time to settle at the video's size before its bounds are
                // kept as the ones to come back to.
                WaitFor(() => Get<Panel>(form, "playPanel").Width == 320, "the window sized to the video");
                Wait(0.5);
                Rectangle bounds = form.Bounds;
                var menuStrip = Get<MenuStrip>(form, "menuStrip");

                // Escape only leaves full screen.
                Raise(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                Assert.Equal(bounds, form.Bounds);

                // f makes the form fill the primary screen, sizes the panel to the whole form and
                // hides the menu strip.
                Key(form, 'f');
                Assert.Equal(Screen.PrimaryScreen.Bounds, form.Bounds);
                Assert.Equal(form.Bounds.Size, Get<Panel>(form, "playPanel").Size);
                Assert.False(menuStrip.Visible);

                Raise(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                // Escape restores the exact bounds from before full screen and shows the menu
                // strip again.
                Assert.Equal(bounds, form.Bounds);
                Assert.True(menuStrip.Visible);
            });
        }

        [Fact]
        public void VolumeAndMute()
        {
            Run((form, dialogs) =>
            {
                OpenSample(form, dialogs);
                // libVLC reports a volume of -1 until it has an audio output, so the test waits
                // for 0 or more before taking a base value.
                WaitFor(() => Player(form).Volume >= 0, "the audio output");
                int volume = Player(form).Volume;

                // + and - each move the volume by one: from a base of 50, + gives 51 and - brings
                // it back to 50.
                Key(form, '+');
                WaitFor(() => Player(form).Volume == volume + 1, "the volume up one step");
                Key(form, '-');
                WaitFor(() => Player(form).Volume == volume, "the volume down one step");

                // Mute is read on the LibVLCSharp player because the wrapper offers only
                // ToggleMute; the test checks that it flips and then flips back, from whatever it
                // was.
                bool muted = Vlc(form).Mute;
                Key(form, 'm');
                WaitFor(() => Vlc(form).Mute != muted, "mute to toggle");
                Key(form, 'm');
                WaitFor(() => Vlc(form).Mute == muted, "mute to toggle back");
            });
        }

        [Fact]
        public void HomepageHandsAddressToXdgOpen()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "xdg-open-test");
            Directory.CreateDirectory(dir);
            string given = System.IO.Path.Combine(dir, "given");
            File.Delete(given);
            // A script named xdg-open, found first on PATH, writes the arguments it receives into
            // the file given.
            File.WriteAllText(System.IO.Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$@\" > '" + given + "'\n");
            // The script must be executable for Process to start it.
            Process.Start("chmod", "+x " + dir + "/xdg-open").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // PATH is changed for the whole test process, so processes the form starts inherit it;
            // it is restored in finally even when the test fails.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                Run((form, dialogs) =>
                {
                    Click(form, "homepageToolStripMenuItem");
                    // The file is checked for content as well as existence, because the script may
                    // be seen between creating the file and writing to it.
                    WaitFor(() => File.Exists(given) && File.ReadAllText(given) != "", "xdg-open to run");
                    // The Homepage item passes the program's http address as its only argument.
                    Assert.Equal("http://www.media-viewer.example", File.ReadAllText(given).Trim());
                    // Half a second later the form is still shown, so opening the homepage neither
                    // closes nor hides it.
                    Wait(0.5);
                    Assert.True(form.Visible);
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
