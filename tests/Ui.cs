using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MOVFilePlayer.Tests
{
    /// <summary>
    /// Runs a test on a thread of its own with a shown PlayForm, pumps the form's messages while
    /// it waits, and answers every modal dialog, so that nothing can hold a test for long.
    /// </summary>
    internal static class Ui
    {
        public static readonly string Sample = Path("sample.mov");

        public static string Path(string name)
        {
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        public static void Run(Action<PlayForm, Dialogs> test)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                using (var dialogs = new Dialogs())
                {
                    var form = new PlayForm();
                    try
                    {
                        form.Show();
                        test(form, dialogs);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        form.Close();
                        form.Dispose();
                    }
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromMinutes(2)), "the test did not finish in two minutes");
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Pumps messages until the condition holds, for ten seconds at most.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, double seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static void Wait(double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Get<T>(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    return (T)field.GetValue(target);
                }
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        public static void Click(PlayForm form, string menuItem)
        {
            Get<ToolStripMenuItem>(form, menuItem).PerformClick();
        }

        /// <summary>
        /// Raises an event of the form or a control the way the keyboard or the mouse does.
        /// </summary>
        public static void Raise(Control control, string onEvent, EventArgs e)
        {
            control.GetType().GetMethod(onEvent, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)
                .Invoke(control, new object[] { e });
        }

        /// <summary>
        /// Opens the sample through File > Open and waits until it plays.
        /// </summary>
        public static void OpenSample(PlayForm form, Dialogs dialogs)
        {
            dialogs.Files.Enqueue(Sample);
            Click(form, "openVideoToolStripMenuItem");
            WaitFor(() => Get<PictureBox>(form, "pausePictureBox").Visible, "the sample to play");
        }
    }

    /// <summary>
    /// Answers Mono's modal dialogs from a timer that ticks inside their modal loops: a file dialog
    /// takes the next of Files or is cancelled, a message box is answered Yes or OK and its text
    /// kept in Messages.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        public readonly Queue<string> Files = new Queue<string>();
        public readonly List<string> Messages = new List<string>();

        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly HashSet<Form> answered = new HashSet<Form>();

        public Dialogs()
        {
            // Mono's file dialog may start in the desktop folder; while that folder is missing it
            // answers Open with a message of its own and stays open.
            System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            timer.Tick += Answer;
            timer.Start();
        }

        private void Answer(object sender, EventArgs e)
        {
            // A file dialog reuses its form: a hidden one is forgotten, to be answered next time.
            answered.RemoveWhere(f => !f.Visible);
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible || answered.Contains(form))
                {
                    continue;
                }
                Button button;
                if (form.GetType().Name == "MessageBoxForm")
                {
                    Messages.Add(Ui.Get<string>(form, "msgbox_text"));
                    button = Ui.Get<Button[]>(form, "buttons")
                        .First(b => b != null && (b.Text.Replace("&", "") == "Yes" || b.Text.Replace("&", "") == "OK"));
                }
                else if (form.GetType().Name == "DialogForm")
                {
                    var dialog = Ui.Get<CommonDialog>(form, "owner");
                    if (Files.Count > 0)
                    {
                        Ui.Get<ComboBox>(dialog, "fileNameComboBox").Text = Files.Dequeue();
                        button = Ui.Get<Button>(dialog, "openSaveButton");
                    }
                    else
                    {
                        button = Ui.Get<Button>(dialog, "cancelButton");
                    }
                }
                else
                {
                    continue;
                }
                answered.Add(form);
                form.BeginInvoke((Action)button.PerformClick);
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
