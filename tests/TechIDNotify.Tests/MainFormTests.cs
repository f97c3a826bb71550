using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using TechIDNotify;
using Xunit;

namespace TechIDNotify.Tests
{
    public class MainFormTests
    {
        static T Field<T>(MainForm form, string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        static void ClickRun(MainForm form) =>
            typeof(MainForm).GetMethod("RunButton_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { form, EventArgs.Empty });

        // Visible reports false until the form is shown, as the program shows it.
        static MainForm Open(string status, string message, string exepath, string exeargs)
        {
            var form = new MainForm(status, message, exepath, exeargs, null);
            form.Show();
            return form;
        }

        [Fact]
        public void ApprovedShowsMessagePathArgumentsAndRunLater_DefaultsKeptWithoutAgent()
        {
            using (var form = Open("approved", "Approved by tech", "/bin/echo", "hello"))
            {
                Assert.Equal("Approved by tech" + Environment.NewLine + "Path:/bin/echo" + Environment.NewLine + "Arguments:hello",
                    Field<Label>(form, "MessageLabel").Text);
                Assert.True(Field<Button>(form, "RunButton").Visible);
                Assert.True(Field<Button>(form, "LaterButton").Visible);
                Assert.False(Field<Button>(form, "OkButton").Visible);
                // No agent answers the branding pipe: the title and logo stay the defaults.
                Assert.StartsWith("DorriRia (", form.Text);
                Assert.NotNull(Field<PictureBox>(form, "LogoPictureBox").Image);
            }
        }

        [Fact]
        public void DeniedShowsOkOnly()
        {
            using (var form = Open("denied", "No", "", ""))
            {
                Assert.True(Field<Button>(form, "OkButton").Visible);
                Assert.False(Field<Button>(form, "RunButton").Visible);
                Assert.False(Field<Button>(form, "LaterButton").Visible);
                Assert.Equal("No" + Environment.NewLine + "Path:", Field<Label>(form, "MessageLabel").Text);
            }
        }

        [Fact]
        public void RunOnMissingFileShowsFailure()
        {
            using (var form = Open("approved", "Go", "/no/such/file", ""))
            {
                ClickRun(form);
                Assert.Equal("File does not exist (/no/such/file)", Field<Label>(form, "MessageLabel").Text);
                Assert.True(Field<Button>(form, "OkButton").Visible);
                Assert.False(Field<Button>(form, "RunButton").Visible);
            }
        }

        [Fact]
        public void RunOnExistingProgramStartsItAndCloses()
        {
            string marker = Path.Combine(Path.GetTempPath(), "notify-run-" + Guid.NewGuid());
            string script = marker + ".sh";
            File.WriteAllText(script, "#!/bin/sh\ntouch \"$1\"\n");
            File.SetAttributes(script, FileAttributes.Normal);
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();

            var form = Open("approved", "Go", script, marker);
            bool closed = false;
            form.FormClosed += (s, e) => closed = true;
            ClickRun(form);
            Application.DoEvents();
            for (int i = 0; i < 50 && !File.Exists(marker); i++) System.Threading.Thread.Sleep(100);
            Assert.True(File.Exists(marker));
            Assert.True(closed || form.IsDisposed);
        }
    }
}
