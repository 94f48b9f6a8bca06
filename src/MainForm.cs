/*
 * Runs a tray-resident Windows Forms panel for a local print bridge. The constructor builds the
 * controls and the tray icon, then reads saved settings from print_config.json beside the
 * executable, fills the printer list, and starts an HttpServer on port 9527 that is given the
 * PrintConfig and this form. The controls hold the live settings, and GetCurrentConfig copies them
 * into a fresh PrintConfig for test prints and saving. A test print takes one of two paths by the
 * selected item's channel: system printers print through PrintEngine, and label printers print
 * through a separate label manager. Both run on a pool thread and report back with BeginInvoke.
 * Closing the window hides it to the tray, and the server is stopped only by the tray's exit item
 * or a close the user did not start; Program allows one instance through a named mutex.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Threading;
using System.Windows.Forms;

namespace CalvoVan
{
    /// <summary>
    /// Holds its controls in fields so that event handlers, config loading and saving, and test
    /// printing can read and write them after InitUI returns.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Its items are PrinterItem objects that mix system printers and label-channel printers.
        /// The selected item drives the channel line, the test-print path and the printer name in
        /// saved settings.
        /// </summary>
        private ComboBox cmbPrinter;
        private Button btnRefresh;
        private Button btnTestPrint;
        private Label lblChannel;
        /// <summary>
        /// Paper size in millimetres, limited to 20..200 by each control; GetCurrentConfig
        /// truncates the decimal Value to int.
        /// </summary>
        private NumericUpDown numWidth, numHeight;
        private NumericUpDown numFontSize, numTitleSize;
        private ComboBox cmbFontWeight;
        private Label lblStatus;
        private Panel pnlStatus;

        /// <summary>
        /// LoadConfig fills this at startup and it is passed to the server. SaveConfig replaces it
        /// with a new snapshot, while a test print builds its own snapshot and leaves this field
        /// alone.
        /// </summary>
        private PrintConfig config;
        private HttpServer server;
        private NotifyIcon trayIcon;
        /// <summary>
        /// Used both in the status label text and as the HttpServer port, so the two always show
        /// the same number.
        /// </summary>
        private const int PORT = 9527;
        private bool isMinimized = false;
        // The weights in the same order as the weight combo items: index 0..3 maps to
        // 400/500/700/900, and the default index 2 gives 700.
        private static readonly int[] FontWeights = { 400, 500, 700, 900 };

        /// <summary>
        /// Order matters: InitUI must create the controls before anything writes to them.
        /// LoadConfig sets config.PrinterName, which RefreshPrinters uses to pick the selection.
        /// The server starts last, so it receives config after the saved values are in it.
        /// </summary>
        public MainForm()
        {
            config = new PrintConfig();
            InitUI();
            InitTray();
            LoadConfig();
            RefreshPrinters();
            StartServer();
        }

        /// <summary>
        /// Places controls top to bottom with a running y cursor. For example, y passes 15, 55, 70,
        /// 120, 152, 176, 212, 248 and 292, then ends at 342, so ClientSize becomes 405×352 and
        /// replaces the initial Size.
        /// </summary>
        private void InitUI()
        {
            Text = "优选打印桥 v4.2.7";
            Size = new Size(420, 560);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9);

            int y = 15;
            // x1 is the left margin, labels are labelWidth wide and inputs start at fieldX. The
            // printer combo is 70 px narrower than fieldWidth so the refresh button fits at fieldX
            // + fieldWidth - 65.
            int x1 = 15, labelWidth = 90, fieldX = 115, fieldWidth = 270;
            int rh = 32;

            // ===== 标题行 =====
            Label lblTitle = new Label
            {
                Text = "优选打印桥",
                Font = new Font("Microsoft YaHei UI", 14, FontStyle.Bold),
                ForeColor = Color.FromArgb(46, 124, 246),
                Location = new Point(x1, y),
                AutoSize = true
            };
            Controls.Add(lblTitle);
            Label lblVersion = new Label
            {
                Text = "v4.2.7",
                Font = new Font("Microsoft YaHei UI", 9),
                ForeColor = Color.Gray,
                Location = new Point(x1 + 115, y + 6),
                AutoSize = true
            };
            Controls.Add(lblVersion);
            y += 40;

            // ===== 分隔线 =====
            Panel sep = new Panel
            {
                Location = new Point(x1, y),
                Size = new Size(375, 1),
                BackColor = Color.FromArgb(232, 232, 232)
            };
            Controls.Add(sep);
            y += 15;

            // ===== 服务状态 =====
            pnlStatus = new Panel
            {
                Location = new Point(x1, y),
                Size = new Size(375, 36),
                BackColor = Color.FromArgb(0xF6, 0xFF, 0xED)
            };
            // Draws a 1 px border over the panel fill. Width and height are reduced by one because
            // DrawRectangle's outline covers one pixel beyond the given size, and the right and
            // bottom edges would otherwise be clipped.
            pnlStatus.Paint += (s, e) =>
            {
                using (var pen = new Pen(Color.FromArgb(0xB7, 0xEB, 0x8F), 1))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, pnlStatus.Width - 1, pnlStatus.Height - 1);
                }
            };
            Controls.Add(pnlStatus);

            lblStatus = new Label
            {
                Text = "● 服务运行中  |  端口: " + PORT,
                Font = new Font("Microsoft YaHei UI", 10),
                ForeColor = Color.FromArgb(0x38, 0x9E, 0x0E),
                Location = new Point(12, 8),
                AutoSize = true
            };
            pnlStatus.Controls.Add(lblStatus);
            y += 50;

            // ===== 打印机 =====
            Label lblPrt = new Label
            {
                Text = "打印机:",
                Location = new Point(x1, y + 4),
                Size = new Size(labelWidth, 24),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblPrt);
            cmbPrinter = new ComboBox
            {
                Location = new Point(fieldX, y),
                Size = new Size(fieldWidth - 70, 28),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Keeps the channel line under the combo in step with every selection change,
            // including those made in code by RefreshPrinters and LoadConfig.
            cmbPrinter.SelectedIndexChanged += (s, e) => { UpdateChannelBadge(); };
            Controls.Add(cmbPrinter);
            btnRefresh = new Button
            {
                Text = "刷新",
                Location = new Point(fieldX + fieldWidth - 65, y),
                Size = new Size(60, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0xF0, 0xF0, 0xF0),
                ForeColor = Color.Black
            };
            btnRefresh.FlatAppearance.BorderColor = Color.FromArgb(0xD9, 0xD9, 0xD9);
            // Rebuilds the whole list and reselects by the saved name, not by the name currently
            // on screen.
            btnRefresh.Click += (s, e) => { RefreshPrinters(); };
            Controls.Add(btnRefresh);
            y += rh;

            // ===== 通道标识 =====
            lblChannel = new Label
            {
                Text = "",
                Font = new Font("Microsoft YaHei UI", 8),
                ForeColor = Color.Gray,
                Location = new Point(fieldX, y),
                Size = new Size(fieldWidth, 20)
            };
            Controls.Add(lblChannel);
            y += 24;

            // ===== 纸张 =====
            Label lblSize = new Label
            {
                Text = "纸张尺寸(mm):",
                Location = new Point(x1, y + 4),
                Size = new Size(labelWidth, 24),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblSize);
            // The 70×50 mm defaults stay until LoadConfig finds saved values.
            numWidth = new NumericUpDown
            {
                Location = new Point(fieldX, y),
                Size = new Size(60, 28),
                Minimum = 20, Maximum = 200, Value = 70
            };
            Controls.Add(numWidth);
            Label lblX = new Label
            {
                Text = "×",
                Location = new Point(fieldX + 65, y + 4),
                Size = new Size(20, 24),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Controls.Add(lblX);
            numHeight = new NumericUpDown
            {
                Location = new Point(fieldX + 85, y),
                Size = new Size(60, 28),
                Minimum = 20, Maximum = 200, Value = 50
            };
            Controls.Add(numHeight);
            y += rh + 4;

            // ===== 字号 =====
            Label lblFs = new Label
            {
                Text = "正文字号:",
                Location = new Point(x1, y + 4),
                Size = new Size(labelWidth, 24),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblFs);
            // Body and title sizes are both limited to 6..36 pt, with defaults of 12 and 16.
            numFontSize = new NumericUpDown
            {
                Location = new Point(fieldX, y),
                Size = new Size(60, 28),
                Minimum = 6, Maximum = 36, Value = 12
            };
            Controls.Add(numFontSize);
            Label lblTs = new Label
            {
                Text = "标题字号:",
                Location = new Point(fieldX + 85, y + 4),
                Size = new Size(70, 24),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblTs);
            numTitleSize = new NumericUpDown
            {
                Location = new Point(fieldX + 160, y),
                Size = new Size(60, 28),
                Minimum = 6, Maximum = 36, Value = 16
            };
            Controls.Add(numTitleSize);
            y += rh + 4;

            // ===== 字重 =====
            Label lblFw = new Label
            {
                Text = "字重:",
                Location = new Point(x1, y + 4),
                Size = new Size(labelWidth, 24),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(lblFw);
            cmbFontWeight = new ComboBox
            {
                Location = new Point(fieldX, y),
                Size = new Size(120, 28),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The item order must match FontWeights, because the weight is looked up by
            // SelectedIndex when saving and the index is found from the weight when loading.
            cmbFontWeight.Items.AddRange(new object[] { "常规 (400)", "中等 (500)", "粗体 (700)", "特粗 (900)" });
            cmbFontWeight.SelectedIndex = 2;
            Controls.Add(cmbFontWeight);
            y += rh + 12;

            // ===== 按钮 =====
            btnTestPrint = new Button
            {
                Text = "测试打印",
                Location = new Point(x1, y),
                Size = new Size(180, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(46, 124, 246),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold)
            };
            btnTestPrint.FlatAppearance.BorderSize = 0;
            btnTestPrint.Click += (s, e) => { DoTestPrint(); };
            Controls.Add(btnTestPrint);

            Button btnSave = new Button
            {
                Text = "保存配置",
                Location = new Point(210, y),
                Size = new Size(180, 40),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0xF0, 0xF0, 0xF0),
                ForeColor = Color.Black,
                Font = new Font("Microsoft YaHei UI", 10)
            };
            btnSave.FlatAppearance.BorderColor = Color.FromArgb(0xD9, 0xD9, 0xD9);
            btnSave.Click += (s, e) => { SaveConfig(); };
            Controls.Add(btnSave);

            y += 50;
            // Sizes the client area to the last row plus a 10 px margin instead of using the fixed
            // Size set at the top.
            ClientSize = new Size(405, y + 10);
        }

        // ==================== System Tray ====================

        private void InitTray()
        {
            // The icon is shown at once and stays visible while the window is hidden, which gives
            // the only way back to the panel after minimizing or closing.
            trayIcon = new NotifyIcon
            {
                Text = "优选打印桥 v4.2.7",
                Icon = CreateTrayIcon(),
                Visible = true,
            };

            var menu = new ContextMenuStrip();
            // The tray menu's show and test-print items call the same methods as a double-click
            // and the panel button.
            menu.Items.Add("显示面板", null, (s, e) => { ShowWindow(); });
            menu.Items.Add("测试打印", null, (s, e) => { DoTestPrint(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("打开网站", null, (s, e) =>
            {
                // If the browser fails to start, the exception is ignored.
                try { System.Diagnostics.Process.Start("https://www.freshshop.example"); } catch { }
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("退出", null, (s, e) => { ExitApp(); });
            trayIcon.ContextMenuStrip = menu;
            trayIcon.DoubleClick += (s, e) => { ShowWindow(); };
        }

        /// <summary>
        /// Draws a 32×32 bitmap: an antialiased blue circle inset by one pixel, with one bold white
        /// character centred on it. The bitmap is then turned into an Icon through a GDI icon
        /// handle.
        /// </summary>
        private Icon CreateTrayIcon()
        {
            Bitmap bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(0x2E, 0x7C, 0xF6)))
                {
                    g.FillEllipse(brush, 1, 1, 30, 30);
                }
                using (Font font = new Font("Microsoft YaHei UI", 14, FontStyle.Bold))
                using (SolidBrush tb = new SolidBrush(Color.White))
                {
                    StringFormat sf = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    g.DrawString("优", font, tb, new RectangleF(0, 0, 32, 32), sf);
                }
            }
            return Icon.FromHandle(bmp.GetHicon());
        }

        // ==================== Printer Management ====================

        private void RefreshPrinters()
        {
            // Read before the list is cleared, because every selection rule below depends on it. A
            // null config counts as no saved printer.
            string savedPrinter = config?.PrinterName ?? "";
            // Clearing the items also drops the selection to -1, so the checks below start with
            // nothing selected.
            cmbPrinter.Items.Clear();

            string defaultPrt = PrintEngine.GetDefaultPrinter();

            // 系统打印机
            string[] sysPrinters = PrintEngine.GetPrinters();
            foreach (string p in sysPrinters)
            {
                var item = new PrinterItem(p, "system", "");
                int idx = cmbPrinter.Items.Add(item);
                // The system default is chosen only when no printer name was saved. A saved system
                // printer is found by the name loop further down.
                if (p == defaultPrt && string.IsNullOrEmpty(savedPrinter))
                    cmbPrinter.SelectedIndex = idx;
            }

            // Niimbot 标签打印机 (统一列表)
            try
            {
                // Each entry maps a label printer's name to its port. The port is kept in the
                // PrinterItem for the channel line and for printing. Any exception while listing
                // is logged, and the system printers already added stay in the list.
                var nim = NiimbotManager.GetPrinters(false);
                foreach (var kv in nim)
                {
                    var item = new PrinterItem(kv.Key, "niimbot", kv.Value);
                    int idx = cmbPrinter.Items.Add(item);
                    if (kv.Key == savedPrinter)
                        cmbPrinter.SelectedIndex = idx;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[RefreshPrinters] Niimbot: " + ex.Message);
            }

            // 如果保存的打印机不在列表中，尝试按名称匹配
            if (cmbPrinter.SelectedIndex < 0 && !string.IsNullOrEmpty(savedPrinter))
            {
                // Example: the saved name is a system printer that is not the default, so no rule
                // above selected it, and this loop finds it by Name. A stale saved name matches
                // nothing and falls through to index 0 below.
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    var pi = cmbPrinter.Items[i] as PrinterItem;
                    if (pi != null && pi.Name == savedPrinter)
                    {
                        cmbPrinter.SelectedIndex = i;
                        break;
                    }
                }
            }

            // 回退到第一台
            if (cmbPrinter.SelectedIndex < 0 && cmbPrinter.Items.Count > 0)
                cmbPrinter.SelectedIndex = 0;

            // Called directly so the channel line shows the final selection, whichever selection
            // events fired during the rebuild.
            UpdateChannelBadge();
        }

        /// <summary>
        /// Any channel other than the label channel string is shown as a system printer.
        /// </summary>
        private void UpdateChannelBadge()
        {
            var sel = cmbPrinter.SelectedItem as PrinterItem;
            if (sel == null)
            {
                lblChannel.Text = "";
                return;
            }
            if (sel.Channel == "niimbot")
            {
                lblChannel.Text = "通道: 标签SDK (精臣 " + sel.Name + ", USB端口 " + sel.Port + ")";
                lblChannel.ForeColor = Color.FromArgb(0x38, 0x9E, 0x0E);
            }
            else
            {
                lblChannel.Text = "通道: 系统打印机 (Windows驱动)";
                lblChannel.ForeColor = Color.FromArgb(0x2E, 0x7C, 0xF6);
            }
        }

        /// <summary>
        /// Public so code holding a reference to this form can read the current choice. It reads a
        /// control, so it belongs on the UI thread.
        /// </summary>
        public PrinterItem GetSelectedPrinter()
        {
            return cmbPrinter.SelectedItem as PrinterItem;
        }

        // ==================== Test Print ====================

        private void DoTestPrint()
        {
            // A missing selection only shows a balloon and returns before the button is disabled.
            var sel = GetSelectedPrinter();
            if (sel == null)
            {
                ShowNotification("请先选择打印机", true);
                return;
            }

            // The button stays disabled until the background work posts back. This blocks repeated
            // clicks while a print is running.
            btnTestPrint.Enabled = false;
            btnTestPrint.Text = "打印中...";

            // The label path returns here and restores the button itself from its own callbacks.
            if (sel.Channel == "niimbot")
            {
                DoNiimbotTestPrint(sel);
                return;
            }

            // The page is built from the controls here on the UI thread; only printing runs on
            // the background thread.
            var lines = new System.Collections.Generic.List<PrintLine>
            {
                new PrintLine { Text = "优选打印桥 - 测试页", SizePt = (float)numTitleSize.Value, Weight = 700, Align = "center" },
                new PrintLine { Text = "--------------------", SizePt = Math.Max((float)numFontSize.Value - 2, 8), Weight = 400, Align = "center" },
                new PrintLine { Text = "打印测试成功!", SizePt = (float)numFontSize.Value, Weight = 700, Align = "center" },
                new PrintLine { Text = "打印机: " + sel.Name, SizePt = (float)numFontSize.Value, Weight = 400, Align = "left" },
                new PrintLine { Text = "纸张: " + numWidth.Value + "x" + numHeight.Value + "mm", SizePt = (float)numFontSize.Value, Weight = 400, Align = "left" },
                new PrintLine { Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), SizePt = (float)numFontSize.Value, Weight = 400, Align = "center" }
            };
            // Page size and fonts come from a new snapshot of the controls, so unsaved edits apply
            // to the test page. The divider line uses the body size minus 2, but never below 8:
            // body 12 gives 10, and body 9 gives 8.
            var cfg = GetCurrentConfig();
            cfg.PrinterName = sel.Name;

            // 系统打印 — 分离后台线程
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Runs on a pool thread. lines and cfg were built before queuing, so this
                    // thread reads no controls.
                    PrintEngine.Print(lines, cfg);

                    // 在UI线程更新界面
                    this.BeginInvoke(new Action(() =>
                    {
                        // The button text here must match the label set in InitUI, because this is
                        // what restores it after "printing" was shown.
                        btnTestPrint.Enabled = true;
                        btnTestPrint.Text = "测试打印";
                        ShowNotification("测试打印完成", false);
                    }));
                }
                catch (Exception ex)
                {
                    // An exception leads to the same button restore, so the button is never left
                    // disabled, and the exception message is shown in an error balloon.
                    this.BeginInvoke(new Action(() =>
                    {
                        btnTestPrint.Enabled = true;
                        btnTestPrint.Text = "测试打印";
                        ShowNotification("打印失败: " + ex.Message, true);
                    }));
                }
            });
        }

        /// <summary>
        /// Prints a fixed label design on a pool thread. Each element is a dictionary keyed by type
        /// (text, line or barcode) with position, size and type-specific keys. The design ignores
        /// the size, font and weight controls; only the printer's name and port come from the
        /// selection.
        /// </summary>
        private void DoNiimbotTestPrint(PrinterItem sel)
        {
            btnTestPrint.Enabled = false;
            btnTestPrint.Text = "标签打印中...";

            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // Elements are stacked without overlap: the title spans y 1.5 to 7.0, the rule
                    // sits at 7.5, the texts span 8.5 to 12.0 and 12.5 to 16.0, and the barcode
                    // starts at 18. The texts (x 2, width 46) and the barcode (x 12, width 26)
                    // share a horizontal centre at 25.
                    var testItems = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>
                    {
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            {"type","text"}, {"x",2}, {"y",1.5}, {"width",46}, {"height",5.5},
                            {"text","优选三文鱼"}, {"font_size",4.5f}, {"fontFamily","宋体"},
                            {"align","center"}, {"bold",true}
                        },
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            {"type","line"}, {"x",3}, {"y",7.5}, {"width",44}, {"height",0.2},
                            {"line_width",0.2}
                        },
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            {"type","text"}, {"x",2}, {"y",8.5}, {"width",46}, {"height",3.5},
                            {"text","测试标签 Test OK"}, {"font_size",3.0f}, {"fontFamily","宋体"}, {"align","center"}
                        },
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            {"type","text"}, {"x",2}, {"y",12.5}, {"width",46}, {"height",3.5},
                            {"text",DateTime.Now.ToString("yyyy-MM-dd HH:mm")}, {"font_size",2.8f}, {"fontFamily","宋体"}, {"align","center"}
                        },
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            {"type","barcode"}, {"x",12}, {"y",18}, {"width",26}, {"height",6.5},
                            {"text","123456789012"}, {"barcode_type",20}
                        },
                    };

                    // Item1 of the returned tuple is treated as success and Item2 as the failure
                    // message. The callback only writes progress lines to the console.
                    var result = NiimbotManager.PrintLabel(
                        sel.Name, sel.Port, 50, 30, 3, 1, 1, 1,
                        testItems,
                        (msg) => { Console.WriteLine("[LabelTest] " + msg); }
                    );

                    // Posts the outcome to the UI thread, because the button and the tray balloon
                    // belong to it.
                    this.BeginInvoke(new Action(() =>
                    {
                        btnTestPrint.Enabled = true;
                        btnTestPrint.Text = "测试打印";
                        if (result.Item1)
                            ShowNotification("标签打印完成: " + sel.Name, false);
                        else
                            ShowNotification("标签打印失败: " + result.Item2, true);
                    }));
                }
                catch (Exception ex)
                {
                    // An exception thrown while building the label or inside PrintLabel still
                    // restores the button and shows the message.
                    this.BeginInvoke(new Action(() =>
                    {
                        btnTestPrint.Enabled = true;
                        btnTestPrint.Text = "测试打印";
                        ShowNotification("标签打印异常: " + ex.Message, true);
                    }));
                }
            });
        }

        // ==================== Config ====================

        private PrintConfig GetCurrentConfig()
        {
            // FontName, MarginMm and Orientation are constants here and are not read from any
            // control. With no printer selected, the name is empty.
            var cfg = new PrintConfig
            {
                PrinterName = (cmbPrinter.SelectedItem as PrinterItem)?.Name ?? "",
                LabelWidthMm = (int)numWidth.Value,
                LabelHeightMm = (int)numHeight.Value,
                FontSizePt = (int)numFontSize.Value,
                TitleSizePt = (int)numTitleSize.Value,
                FontWeight = 700,
                FontName = "SimHei",
                MarginMm = 3,
                Orientation = "landscape",
            };
            // The selected item's weight from FontWeights. If no item is selected, the 700 set
            // above is kept.
            if (cmbFontWeight.SelectedIndex >= 0 && cmbFontWeight.SelectedIndex < FontWeights.Length)
                cfg.FontWeight = FontWeights[cmbFontWeight.SelectedIndex];
            return cfg;
        }

        private void SaveConfig()
        {
            // The field is replaced before the write, so it holds the new snapshot even when
            // writing the file fails.
            config = GetCurrentConfig();
            string cfgPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "print_config.json");
            try
            {
                // The key names must match those LoadConfig looks up. Only the first six keys are
                // read back when loading.
                var dict = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "printer_name", config.PrinterName },
                    { "label_width_mm", config.LabelWidthMm },
                    { "label_height_mm", config.LabelHeightMm },
                    { "font_size_pt", config.FontSizePt },
                    { "title_size_pt", config.TitleSizePt },
                    { "font_weight", config.FontWeight },
                    { "font_name", config.FontName },
                    { "orientation", config.Orientation },
                };
                // LoadConfig reads the file back with the same UTF-8 encoding.
                System.IO.File.WriteAllText(cfgPath, JsonHelper.Serialize(dict), System.Text.Encoding.UTF8);
                ShowNotification("配置已保存", false);
            }
            catch (Exception ex)
            {
                ShowNotification("保存失败: " + ex.Message, true);
            }
        }

        /// <summary>
        /// A missing file keeps the control defaults. Each key is optional and applied on its own,
        /// setting both the config field and the matching control.
        /// </summary>
        private void LoadConfig()
        {
            string cfgPath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "print_config.json");
            if (!System.IO.File.Exists(cfgPath)) return;
            // Any exception ends loading at the key where it happens. Causes include bad JSON, an
            // unconvertible value, or a value outside a control's range, such as label_width_mm
            // 250 against the 20..200 limit. Keys handled before it stay applied, and keys after
            // it are skipped.
            try
            {
                string json = System.IO.File.ReadAllText(cfgPath, System.Text.Encoding.UTF8);
                var d = JsonHelper.Parse(json);
                if (d.ContainsKey("printer_name"))
                    config.PrinterName = d["printer_name"]?.ToString() ?? "";
                if (d.ContainsKey("label_width_mm"))
                {
                    config.LabelWidthMm = Convert.ToInt32(d["label_width_mm"]);
                    numWidth.Value = config.LabelWidthMm;
                }
                if (d.ContainsKey("label_height_mm"))
                {
                    config.LabelHeightMm = Convert.ToInt32(d["label_height_mm"]);
                    numHeight.Value = config.LabelHeightMm;
                }
                if (d.ContainsKey("font_size_pt"))
                {
                    config.FontSizePt = Convert.ToInt32(d["font_size_pt"]);
                    numFontSize.Value = config.FontSizePt;
                }
                if (d.ContainsKey("title_size_pt"))
                {
                    config.TitleSizePt = Convert.ToInt32(d["title_size_pt"]);
                    numTitleSize.Value = config.TitleSizePt;
                }
                // The weight combo is moved to the saved weight, so the next save keeps it; a
                // weight the combo does not list leaves it as it is.
                if (d.ContainsKey("font_weight"))
                {
                    // Example: a saved 500 is found at index 1 and selects the second item, while
                    // a saved 600 is not in FontWeights and leaves the combo on its current item.
                    config.FontWeight = Convert.ToInt32(d["font_weight"]);
                    int wi = Array.IndexOf(FontWeights, config.FontWeight);
                    if (wi >= 0) cmbFontWeight.SelectedIndex = wi;
                }
                for (int i = 0; i < cmbPrinter.Items.Count; i++)
                {
                    var pi = cmbPrinter.Items[i] as PrinterItem;
                    if (pi != null && pi.Name == config.PrinterName)
                    {
                        cmbPrinter.SelectedIndex = i;
                        break;
                    }
                }
            }
            catch { }
        }

        // ==================== Server ====================

        private void StartServer()
        {
            // Runs after LoadConfig, so the server is built with the saved values already in
            // config.
            server = new HttpServer(PORT, config);
            server.SetMainForm(this);
            server.Start();
        }

        // ==================== UI Notifications ====================

        private void ShowNotification(string msg, bool isError)
        {
            // isError chooses both the balloon title and its icon. ShowBalloonTip is asked to show
            // the balloon for 3000 ms.
            trayIcon.BalloonTipTitle = isError ? "错误" : "优选打印桥";
            trayIcon.BalloonTipText = msg;
            trayIcon.BalloonTipIcon = isError ? ToolTipIcon.Error : ToolTipIcon.Info;
            trayIcon.ShowBalloonTip(3000);
        }

        /// <summary>
        /// The window was hidden while minimized, so it is shown first, then restored from
        /// Minimized, and only then activated to bring it to the front.
        /// </summary>
        private void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            isMinimized = false;
        }

        private void MinimizeToTray()
        {
            // Hide also takes the window off the taskbar, so after this the tray icon is the only
            // way back to it.
            this.Hide();
            isMinimized = true;
        }

        /// <summary>
        /// The tray icon is hidden first so it does not stay in the tray after the process ends.
        /// Application.Exit reports CloseReason.ApplicationExitCall, so OnFormClosing lets that
        /// close go through.
        /// </summary>
        private void ExitApp()
        {
            trayIcon.Visible = false;
            server?.Stop();
            Application.Exit();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizing also sends the window to the tray.
            if (WindowState == FormWindowState.Minimized)
                MinimizeToTray();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close by the user, such as the title-bar close button or Alt+F4, is cancelled and
            // the window is hidden instead. Any other reason, such as Windows shutdown or
            // Application.Exit, runs the same cleanup as ExitApp and lets the form close.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                MinimizeToTray();
            }
            else
            {
                trayIcon.Visible = false;
                server?.Stop();
                base.OnFormClosing(e);
            }
        }
    }

    // ==================== Entry Point ====================

    public static class Program
    {
        /// <summary>
        /// Kept in a static field for the life of the process, so the named mutex stays owned and
        /// is not collected while the app runs.
        /// </summary>
        private static Mutex mutex;

        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            // Only the process that creates the mutex gets createdNew true. A second launch sees
            // false, shows the message and returns before any form or server exists.
            mutex = new Mutex(true, "CalvoVan_SingleInstance", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("优选打印桥已在运行中", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Console.WriteLine("==================================================");
            Console.WriteLine("  Print Bridge v4.2.7 (unified printer list)");
            Console.WriteLine("  HttpListener HTTP + Async Print");
            Console.WriteLine("==================================================");

            // Lists the printers for the console once at startup; the form queries them again in
            // RefreshPrinters.
            var printers = PrintEngine.GetPrinters();
            string defaultPrt = PrintEngine.GetDefaultPrinter();
            if (printers.Length > 0)
            {
                Console.WriteLine("\n  Found " + printers.Length + " system printer(s):");
                foreach (string p in printers)
                {
                    string note = (p == defaultPrt) ? " <-- DEFAULT" : "";
                    Console.WriteLine("    - " + p + note);
                }
            }
            else
            {
                Console.WriteLine("\n  WARNING: No system printer detected!");
            }

            Console.WriteLine("\n  [Server] Using HTTP (localhost only)");

            // Must run before any form is created. Application.Run then blocks until
            // Application.Exit or until the form truly closes.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
