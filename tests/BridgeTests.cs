/*
 * Runs the whole program end to end under xUnit. Each test starts the main window on its own STA
 * thread, drives its controls through Control.Invoke, and checks results from outside the window.
 * These are the HTTP answers from the server on port 9527, the text pulled out of the PDFs that
 * the system print path produces, and dark-pixel counts in the PNGs that the label printer manager
 * saves. The constructor resets the saved config and the label printer settings before each test,
 * and Dispose exits any window still open through its tray menu.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CalvoVan.Tests {

    // One class, so the tests run one at a time: each opens the window and its server on 9527.
    // They need a display, CUPS with the cups-pdf printer PDF as default, and pdftotext (.ci/run).
    public class BridgeTests : IDisposable {
        /// <summary>
        /// Deleted in both the constructor and Dispose, so every test starts from the default
        /// settings.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "print_config.json");
        private static readonly string PdfDir = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder. The Single()
        /// calls on its PNGs rely on that.
        /// </summary>
        private readonly string labelDir = Path.Combine(Path.GetTempPath(), "labels-" + Guid.NewGuid().ToString("N"));
        private MainForm form;
        private Thread uiThread;

        public BridgeTests() {
            File.Delete(ConfigPath);
            // With exactly one label printer, the printer list is the system printers followed by
            // B21.
            Environment.SetEnvironmentVariable("NIIMBOT_PRINTERS", "B21=USB001");
            Environment.SetEnvironmentVariable("NIIMBOT_OUT", labelDir);
        }

        public void Dispose() {
            if (form != null) Exit();
            File.Delete(ConfigPath);
        }

        [Fact]
        public void Start_BannerListsPrinters_WindowShowsStatus_ServerAnswersPreflight() {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try {
                MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                RunUi(() => main.Invoke(null, new object[] { new string[0] }));
                // Main builds the window on the UI thread, so the test polls until the form
                // appears.
                Wait(() => Application.OpenForms.Count > 0);
                form = (MainForm)Application.OpenForms[0];
                HttpWebResponse preflight = Send("OPTIONS", "");
                Assert.Equal(204, (int)preflight.StatusCode);
                Assert.Equal("*", preflight.Headers["Access-Control-Allow-Origin"]);
            } finally {
                Console.SetOut(console);
            }
            Assert.Contains("- PDF <-- DEFAULT", output.ToString());
            // The status label is the first label whose text starts with the dot.
            Assert.Equal("● 服务运行中  |  端口: 9527", Ui(() => All<Label>(form).First(l => l.Text.StartsWith("●")).Text));
        }

        [Fact]
        public void PrinterList_SystemThenLabelPrinters_ChannelFollowsSelection_RefreshFindsNew() {
            Start();
            ComboBox printers = Ui(() => All<ComboBox>(form).First());
            Assert.Equal(new[] { "PDF  [系统]", "B21  [标签]" }, Ui(() => printers.Items.Cast<object>().Select(i => i.ToString()).ToArray()));
            Assert.Equal("通道: 系统打印机 (Windows驱动)", Channel());

            // Index 1 is B21, and its port comes from NIIMBOT_PRINTERS.
            Ui(() => printers.SelectedIndex = 1);
            Assert.Contains("USB端口 USB001", Channel());

            // The setting changes while the window is open, so only the refresh button can make
            // D11 appear, third in the list.
            Environment.SetEnvironmentVariable("NIIMBOT_PRINTERS", "B21=USB001;D11=USB002");
            Click("刷新");
            Assert.Equal("D11  [标签]", Ui(() => printers.Items[2].ToString()));
        }

        [Fact]
        public void TestPrint_SystemPrinter_PrintsTestPage() {
            Start();
            // Mono lays a landscape page out across the paper's width but prints it across its
            // height, so the page is made as tall as it is wide for the centred lines to fit.
            Ui(() => All<NumericUpDown>(form)[1].Value = 70);
            string text = PrintedPdf(() => Click("测试打印"));
            // The notification can be set after the click returns, so the test polls for it.
            Wait(() => !string.IsNullOrEmpty(Notification()));
            Assert.Equal("测试打印完成", Notification());
            Assert.Contains("打印测试成功!", text);
            Assert.Contains("打印机: PDF", text);
        }

        [Fact]
        public void SaveConfig_NextStartShowsValuesAndSelectsSavedLabelPrinter() {
            Start();
            Ui(() => {
                All<NumericUpDown>(form).First().Value = 60;
                All<ComboBox>(form).First().SelectedIndex = 1;
                // The last combo box is the one whose first entry the second start must show
                // again.
                All<ComboBox>(form).Last().SelectedIndex = 0;
            });
            Click("保存配置");
            Assert.Equal("配置已保存", Notification());
            Assert.Contains("\"label_width_mm\":60", File.ReadAllText(ConfigPath));
            // The second window must read the saved file back, including the selected label
            // printer.
            Exit();

            Start();
            Assert.Equal(60, Ui(() => All<NumericUpDown>(form).First().Value));
            Assert.Equal("B21  [标签]", Ui(() => All<ComboBox>(form).First().Text));
            Assert.Equal("常规 (400)", Ui(() => All<ComboBox>(form).Last().Text));
        }

        [Fact]
        public void TestPrint_LabelPrinter_DrawsTestItems() {
            Start();
            Ui(() => All<ComboBox>(form).First().SelectedIndex = 1);
            Click("测试打印");
            Wait(() => !string.IsNullOrEmpty(Notification()));
            Assert.Equal("标签打印完成: B21", Notification());
            using (Bitmap label = new Bitmap(Directory.GetFiles(labelDir, "B21_*.png").Single())) {
                // 400 x 240 pixels is 50 x 30 mm at the 8 dots per millimetre the label manager
                // draws with.
                Assert.Equal(new Size(400, 240), label.Size);
                Assert.True(Dark(label, new Rectangle(16, 12, 368, 44)) > 100);   // title
                // A line from x 3 mm to 47 mm covers pixels 24 to 375, which is 352 dark pixels.
                // The next check shows that pixels 380 to 399 stay blank.
                Assert.True(Dark(label, new Rectangle(24, 60, 352, 1)) == 352);   // line, x 3 to 47
                Assert.True(Dark(label, new Rectangle(380, 60, 20, 1)) == 0);
                Assert.True(Dark(label, new Rectangle(16, 68, 368, 28)) > 50);    // test text
                Assert.True(Dark(label, new Rectangle(16, 100, 368, 28)) > 50);   // date
                // The box edge at x 96 (12 mm) must be solid for 40 rows, while its inside stays
                // empty because the bars are not drawn.
                Assert.True(Dark(label, new Rectangle(96, 150, 1, 40)) == 40);    // barcode box edge
                Assert.True(Dark(label, new Rectangle(100, 148, 200, 20)) == 0);  // blank for the bars
            }
        }

        [Fact]
        public void PrintApi_SystemPrinter_PrintsResolvedTextsInRowOrder() {
            Start();
            string today = DateTime.Now.ToString("yyyy/MM/dd");
            // The elements are out of order on purpose. The expected output puts y 2 and y 2.5 on
            // one row ordered by x, so A-left comes before B-right. The other rows follow y: the
            // name with its label, the number 12.5, the content used when a variable is missing,
            // the serial 7 padded to 4 digits ("SN0007") at y 30, and the date at y 35.
            string body = "{\"width\":100,\"height\":100,\"data\":{\"name\":\"三文鱼\",\"price\":12.5},\"elements\":[" +
                "{\"type\":\"serial\",\"y\":30,\"serialPrefix\":\"SN\",\"serialStart\":7,\"serialDigits\":4}," +
                "{\"type\":\"text\",\"x\":30,\"y\":2,\"content\":\"B-right\"}," +
                "{\"type\":\"text\",\"x\":2,\"y\":2.5,\"content\":\"A-left\"}," +
                "{\"type\":\"line\",\"y\":6}," +
                "{\"type\":\"text\",\"y\":10,\"bindVar\":\"name\",\"label\":\"品名\",\"showLabel\":true,\"content\":\"unused\"}," +
                "{\"type\":\"text\",\"y\":15,\"bindVar\":\"price\"}," +
                "{\"type\":\"text\",\"y\":20,\"bindVar\":\"missing\",\"content\":\"Fallback\"}," +
                "{\"type\":\"date\",\"y\":35,\"dateFormat\":\"YYYY/MM/DD\"}]}";
            string response = null;
            string text = PrintedPdf(() => response = Read(Send("POST", body)));
            Assert.Contains("\"success\":true", response);
            // pdftotext pads lines and adds blank ones, so lines are trimmed and empty ones
            // dropped before comparing.
            string[] lines = text.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray();
            Assert.Equal(new[] { "A-left", "B-right", "--------------------------------", "品名: 三文鱼", "12.5", "Fallback", "SN0007", today }, lines);
        }

        [Fact]
        public void PrintApi_LabelPrinter_DrawsElementsWherePlaced() {
            Start();
            Ui(() => All<ComboBox>(form).First().SelectedIndex = 1);
            string body = "{\"width\":50,\"height\":30,\"elements\":[" +
                "{\"type\":\"text\",\"x\":2,\"y\":2,\"width\":20,\"content\":\"WWW\",\"fontSize\":4,\"fontWeight\":600}," +
                "{\"type\":\"text\",\"x\":26,\"y\":2,\"width\":20,\"content\":\"WWW\",\"fontSize\":4,\"fontWeight\":400}," +
                "{\"type\":\"line\",\"x\":2,\"y\":20,\"width\":46,\"height\":0.5}]}";
            string response = Read(Send("POST", body));
            Assert.Contains("\"success\":true", response);
            using (Bitmap label = new Bitmap(Directory.GetFiles(labelDir, "B21_*.png").Single())) {
                int bold = Dark(label, new Rectangle(16, 16, 160, 44)), regular = Dark(label, new Rectangle(208, 16, 160, 44));
                // The same text at weight 600 must come out darker than at 400, and both must have
                // drawn something.
                Assert.True(bold > regular && regular > 50);
                Assert.True(Dark(label, new Rectangle(16, 160, 368, 4)) == 368 * 4);
                // Rows 64 to 153 lie between the text and the line and must stay white.
                Assert.True(Dark(label, new Rectangle(0, 64, 400, 90)) == 0);
            }
        }

        [Fact]
        public void PrintApi_BodyNotJson_Answers400AndPrintsNothing() {
            Start();
            string before = string.Join(",", PdfFiles());
            HttpWebResponse response = Send("POST", "not json");
            Assert.Equal(400, (int)response.StatusCode);
            Assert.Contains("\"success\":false", Read(response));
            // A job sent by mistake would show up as a PDF only later, so the test waits before
            // comparing the folder's listing.
            Thread.Sleep(3000);
            Assert.Equal(before, string.Join(",", PdfFiles()));
        }

        // ---- helpers: the window on its own UI thread, as Program.Main runs it ----

        private void RunUi(Action run) {
            // WinForms needs an STA thread. The thread is a background one, so a window that never
            // closes cannot keep the test process alive.
            uiThread = new Thread(() => run()) { IsBackground = true };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
        }

        private void Start() {
            MainForm created = null;
            RunUi(() => { created = new MainForm(); Application.Run(created); });
            // Invoke needs the window handle, so later Ui calls wait for it.
            Wait(() => created != null && created.IsHandleCreated);
            form = created;
            // Send retries until the server answers, so no test starts before the port is
            // listening.
            Send("OPTIONS", "");
        }

        private void Exit() {
            // The tray menu's exit item is the way out, and Join gives the UI thread up to 10 s to
            // finish.
            ContextMenuStrip menu = TrayIcon().ContextMenuStrip;
            Ui(() => menu.Items.Cast<ToolStripItem>().First(i => i.Text == "退出").PerformClick());
            uiThread.Join(10000);
            form = null;
        }

        /// <summary>
        /// Marshals the call onto the window's thread; form must already be set.
        /// </summary>
        private T Ui<T>(Func<T> f) { return (T)form.Invoke(f); }
        private void Ui(Action a) { form.Invoke(a); }

        /// <summary>
        /// Walks the control tree depth first, listing each child's descendants before the child
        /// itself. First, Last and the indexes in the tests depend on this order.
        /// </summary>
        private static T[] All<T>(Control parent) where T : Control {
            return parent.Controls.Cast<Control>().SelectMany(c => All<T>(c).Concat(c is T ? new[] { (T)c } : new T[0])).ToArray();
        }

        private void Click(string text) {
            Ui(() => All<Button>(form).First(b => b.Text == text).PerformClick());
        }

        private string Channel() { return Ui(() => All<Label>(form).First(l => l.Text.StartsWith("通道")).Text); }

        private NotifyIcon TrayIcon() {
            // The tray icon is a private field, read by reflection.
            return (NotifyIcon)typeof(MainForm).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private string Notification() { return Ui(() => TrayIcon().BalloonTipText); }

        /// <summary>
        /// Polls every 200 ms and throws after 60 s.
        /// </summary>
        private static void Wait(Func<bool> done) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done()) {
                if (watch.Elapsed.TotalSeconds > 60) throw new TimeoutException();
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// The request goes to /print whatever the method.
        /// </summary>
        private static HttpWebResponse Send(string method, string body) {
            for (int attempt = 0; ; attempt++) {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://localhost:9527/print");
                req.Method = method;
                try {
                    if (method == "POST") {
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                    }
                    return (HttpWebResponse)req.GetResponse();
                } catch (WebException ex) when (ex.Response != null) {
                    return (HttpWebResponse)ex.Response;
                } catch (WebException) when (attempt < 50) {
                    Thread.Sleep(200);   // the server is still starting
                }
            }
        }

        private static string Read(HttpWebResponse response) {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        private static string[] PdfFiles() {
            return Directory.Exists(PdfDir) ? Directory.GetFiles(PdfDir, "*.pdf") : new string[0];
        }

        // Runs the action and returns the text of the PDF that cups-pdf writes for it.
        private static string PrintedPdf(Action print) {
            string[] before = PdfFiles();
            print();
            string pdf = null;
            // The new PDF is the first file not in the earlier listing.
            Wait(() => (pdf = PdfFiles().Except(before).FirstOrDefault()) != null);
            // Gives cups-pdf time to finish writing the file after it first appears.
            Thread.Sleep(500);
            Process p = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") {
                UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            });
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }

        /// <summary>
        /// Counts pixels with brightness below one half, so anti-aliased grey edges count only when
        /// they are mostly dark.
        /// </summary>
        private static int Dark(Bitmap bmp, Rectangle area) {
            int count = 0;
            for (int x = area.Left; x < area.Right; x++)
                for (int y = area.Top; y < area.Bottom; y++)
                    if (bmp.GetPixel(x, y).GetBrightness() < 0.5f) count++;
            return count;
        }
    }
}
