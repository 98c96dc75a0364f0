/*
 * Drives the processing service two ways: directly through the service object that
 * Harness.Control.ServiceFactory returns, and through the FormService window running on its own
 * STA thread. Each test builds a fresh folder with in and out subfolders, writes module and
 * service settings through Harness, drops code page 1251 text files into in, and then waits for
 * converted .xls files in out or for messages in the daily log or the window's rich text box.
 * Window controls are found by walking the control tree and are always touched through Invoke or
 * BeginInvoke, because they belong to the UI thread.
 */
namespace Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;
    using DPServiceForm;
    using ServiceInterfaces;
    using Xunit;

    /// <summary>
    /// The service in-process (ServiceFactory, as the window's Старт does) and the window itself,
    /// both reading DPService.xml from their own folder. Needs an X display (xvfb-run).
    /// </summary>
    public class ServiceWindowTests
    {
        /// <summary>
        /// Reads today's log, named yyyyMMdd.log under BinDir\Logs, as code page 1251;
        /// FileShare.ReadWrite lets the file open while the service may still hold it open for
        /// writing.
        /// </summary>
        private static string Log()
        {
            string file = Path.Combine(Harness.BinDir, "Logs", DateTime.Now.ToString("yyyyMMdd") + ".log");
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fs, Encoding.GetEncoding(1251)))
                return reader.ReadToEnd();
        }

        private static string Out(string dir, string name)
        {
            return Path.Combine(dir, "out", name);
        }

        [Fact]
        public void ServiceRunsOnCommandAndOnItsIntervalAfterReloadingSettings()
        {
            string dir = Harness.NewFolder();
            string module = TxtToExcelTests.Module(dir, "<OnlyCurrentFiles>False</OnlyCurrentFiles>");
            // AutomaticRun False means the service should convert only on an explicit command, so
            // starting it must not produce a.xls by itself.
            Harness.WriteServiceSettings(module, "<AutomaticRun>False</AutomaticRun>");
            Harness.WriteCp1251(Path.Combine(dir, "in", "a.txt"), "1\t2\r\n");
            OCServiceBase service = new Harness().Control.ServiceFactory();
            service.ServiceStart(null);
            try
            {
                // Gives an unwanted automatic run a second to happen before asserting that a.xls
                // is absent.
                Thread.Sleep(1000);
                Assert.False(File.Exists(Out(dir, "a.xls")), "manual run waits for 202");
                service.ServiceCustomCommand(202);
                Assert.True(Harness.WaitFor(() => File.Exists(Out(dir, "a.xls"))));

                // The settings file is rewritten while the service is running; the b.xls wait
                // after command 203 shows the service then converts on its own at the 1-second
                // interval, with no further 202.
                Harness.WriteServiceSettings(module, "<AutomaticRun>True</AutomaticRun><Interval>1</Interval>");
                service.ServiceCustomCommand(203);
                Harness.WriteCp1251(Path.Combine(dir, "in", "b.txt"), "3\t4\r\n");
                Assert.True(Harness.WaitFor(() => File.Exists(Out(dir, "b.xls"))));
                service.ServiceCustomCommand(150);
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the service running
                // into other tests.
                service.ServiceStop();
            }
            // The expected log line joins the out path and the file name with a backslash, so this
            // assertion expects Windows-style separators.
            Assert.Contains("Файл " + Path.Combine(dir, "out") + "\\b.xls записан.", Log());
            Assert.Contains("Программа успешно остановлена.", Log());
        }

        [Fact]
        public void ScheduleWindowHoldsAutomaticRunsAndABadWindowStopsTheStart()
        {
            string dir = Harness.NewFolder();
            string module = TxtToExcelTests.Module(dir, "<OnlyCurrentFiles>False</OnlyCurrentFiles>");
            // A schedule window of 00:00:00 to 00:00:01 covers only the first second after
            // midnight, so at almost any other time the 1-second automatic runs are held back.
            Harness.WriteServiceSettings(module, "<AutomaticRun>True</AutomaticRun><Interval>1</Interval><ScheduleRun>True</ScheduleRun>" +
                                                 "<StartTime>00:00:00</StartTime><EndTime>00:00:01</EndTime>");
            Harness.WriteCp1251(Path.Combine(dir, "in", "a.txt"), "1\r\n");
            OCServiceBase service = new Harness().Control.ServiceFactory();
            service.ServiceStart(null);
            // Two seconds is long enough for at least one 1-second interval to pass.
            Thread.Sleep(2000);
            service.ServiceStop();
            Assert.False(File.Exists(Out(dir, "a.xls")), "outside the window nothing runs");

            // The same service object is started again with a start time later than the end time;
            // ServiceStart must throw, and its message quotes both times.
            Harness.WriteServiceSettings(module, "<AutomaticRun>True</AutomaticRun><ScheduleRun>True</ScheduleRun>" +
                                                 "<StartTime>10:00:00</StartTime><EndTime>09:00:00</EndTime>");
            Exception ex = Assert.ThrowsAny<Exception>(() => service.ServiceStart(null));
            Assert.Contains("Неверно задано начальное (10:00:00) или конечное (09:00:00) время запуска.", ex.Message);
        }

        /// <summary>
        /// Depth-first search of the control tree for the first ToolStrip item whose text matches
        /// exactly; it returns null when nothing matches, so callers that call a member on the
        /// result fail with NullReferenceException.
        /// </summary>
        private static ToolStripItem Button(Control parent, string text)
        {
            foreach (Control c in parent.Controls)
            {
                ToolStrip strip = c as ToolStrip;
                if (strip != null)
                    foreach (ToolStripItem item in strip.Items)
                        if (item.Text == text) return item;
                ToolStripItem inner = Button(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that checks each control before its children and returns the first
        /// control of type T that satisfies match, or null.
        /// </summary>
        private static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T;
                if (found != null && match(found)) return found;
                found = Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        private static void Click(Form form, string text)
        {
            // Invoke runs the click on the form's UI thread and blocks until the click handler
            // returns.
            form.Invoke(new Action(() => Button(form, text).PerformClick()));
        }

        private static string WindowText(Form form)
        {
            // Reads the text of the first RichTextBox found, on the UI thread.
            return (string)form.Invoke(new Func<string>(() => Find<RichTextBox>(form, r => true).Text));
        }

        [Fact]
        public void WindowStartsAndStopsTheServiceEditsSettingsAndExits()
        {
            string dir = Harness.NewFolder();
            Harness.WriteServiceSettings(TxtToExcelTests.Module(dir, "<OnlyCurrentFiles>False</OnlyCurrentFiles>"), "<AutomaticRun>False</AutomaticRun>");
            Harness.WriteCp1251(Path.Combine(dir, "in", "a.txt"), "Иванов\t1\r\n");
            Harness.WriteCp1251(Path.Combine(dir, "in", "b.txt"), "Петров\t2\r\n");
            FormService form = null;
            // The form gets its own message loop on a separate thread so the test thread can poll
            // it; form is assigned inside that thread and read here only after WaitFor sees it as
            // non-null.
            Thread ui = new Thread(() => { form = new FormService(); Application.Run(form); });
            // Windows Forms needs a single-threaded apartment on the thread that owns the
            // controls.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The window handle must exist before Invoke can marshal calls, and the Старт button
            // must be enabled before it can be clicked.
            Assert.True(Harness.WaitFor(() => form != null && form.IsHandleCreated &&
                                              (bool)form.Invoke(new Func<bool>(() => Button(form, "Старт").Enabled))));
            Assert.Equal("LanreRo data processing service", (string)form.Invoke(new Func<string>(() => form.Text)));

            Click(form, "Старт");
            // The window text is passed as the failure message so a timeout shows what the window
            // printed.
            Assert.True(Harness.WaitFor(() => WindowText(form).Contains("----- Обработка закончена успешно")), WindowText(form));
            Assert.Equal(new[] { "Иванов|1" }, TxtToExcelTests.ReadRows(Out(dir, "a.xls")));
            Assert.Equal(new[] { "Петров|2" }, TxtToExcelTests.ReadRows(Out(dir, "b.xls")));

            Click(form, "Стоп");
            Assert.True(Harness.WaitFor(() => WindowText(form).Contains("Служба 'LanreRo data processing service' успешно остановлена.")));

            Harness.WriteCp1251(Path.Combine(dir, "in", "c.txt"), "Сидоров\t3\r\n");
            // After a stop, the test polls until Старт is enabled again before clicking it.
            Assert.True(Harness.WaitFor(() => (bool)form.Invoke(new Func<bool>(() => Button(form, "Старт").Enabled))));
            Click(form, "Старт");
            Assert.True(Harness.WaitFor(() => File.Exists(Out(dir, "c.xls"))));
            Click(form, "Стоп");
            Assert.True(Harness.WaitFor(() => (bool)form.Invoke(new Func<bool>(() => Button(form, "Настройки").Enabled))));

            // BeginInvoke keeps the test thread free to find the settings dialog, because the
            // click may not return while that dialog is open.
            form.BeginInvoke(new Action(() => Button(form, "Настройки").PerformClick()));
            Form dialog = null;
            // The lookup runs on the UI thread; the dialog belongs to that thread too, so
            // dialog.Invoke below reaches it.
            Assert.True(Harness.WaitFor(() => (dialog = (Form)form.Invoke(new Func<Form>(() =>
                Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is DialogSettings)))) != null));
            dialog.Invoke(new Action(() =>
            {
                Find<RadioButton>(dialog, r => r.Text == "Автоматически").Checked = true;
                // Setting DialogResult to OK closes the dialog; the test then expects
                // DPService.xml in BinDir to show AutomaticRun True.
                dialog.DialogResult = DialogResult.OK;
            }));
            XmlDocument saved = new XmlDocument();
            // The file is reloaded until the saved value appears, because the save happens on the
            // UI thread after the dialog closes.
            Assert.True(Harness.WaitFor(() =>
            {
                saved.Load(Path.Combine(Harness.BinDir, "DPService.xml"));
                return saved.SelectSingleNode("Settings/SettingsRun/AutomaticRun").InnerText == "True";
            }));

            // CloseDialog is called directly as an event handler with a null sender; the 10-second
            // Join checks that Application.Run returns and the UI thread ends.
            form.Invoke(new Action(() => form.CloseDialog(null, EventArgs.Empty)));
            Assert.True(ui.Join(10000), "the window closes");
        }
    }
}
