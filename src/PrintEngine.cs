/*
 * Prints a list of PrintLine rows on a system printer through System.Drawing.Printing. Print takes
 * a lock, sets the label size from the config, picks an installed font from a fallback chain, and
 * draws each row down one page in points. Each row moves the cursor down by its measured height
 * plus spacing. Errors are logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace CalvoVan {
    public static class PrintEngine {
        /// <summary>
        /// The lock lets only one thread build and send a print job at a time.
        /// </summary>
        private static readonly object printLock = new object();

        public static string[] GetPrinters() {
            List<string> result = new List<string>();
            foreach (string name in PrinterSettings.InstalledPrinters)
                result.Add(name);
            return result.ToArray();
        }

        public static string GetDefaultPrinter() {
            try {
                // A new PrintDocument starts with the system default printer, and any failure
                // returns an empty name.
                PrintDocument pd = new PrintDocument();
                string name = pd.PrinterSettings.PrinterName;
                pd.Dispose();
                return name;
            } catch { return ""; }
        }

        public static void Print(List<PrintLine> lines, PrintConfig config) {
            lock (printLock) {
                PrintDocument doc = null;
                try {
                    string printerName = config.PrinterName;
                    // An empty configured name falls back to the default printer.
                    if (string.IsNullOrEmpty(printerName))
                        printerName = GetDefaultPrinter();

                    doc = new PrintDocument();
                    doc.PrinterSettings.PrinterName = printerName;

                    // Millimetres become hundredths of an inch, truncated: 50 mm becomes 196.
                    int paperWidth = (int)(config.LabelWidthMm / 25.4 * 100);
                    int paperHeight = (int)(config.LabelHeightMm / 25.4 * 100);
                    doc.DefaultPageSettings.PaperSize = new PaperSize("ZXLabel", paperWidth, paperHeight);
                    // Any orientation other than "portrait", including null, gives landscape.
                    doc.DefaultPageSettings.Landscape = (config.Orientation != "portrait");

                    doc.PrintPage += (sender, e) => {
                        Graphics g = e.Graphics;
                        g.PageUnit = GraphicsUnit.Point;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                        // Millimetres become points: 2 mm becomes about 5.67 pt.
                        float margin = (float)(config.MarginMm / 25.4 * 72);
                        float x = margin;
                        float y = margin;
                        // PageBounds stays in hundredths of an inch whatever PageUnit says, so
                        // its width becomes points too.
                        float width = e.PageBounds.Width * 72f / 100 - 2 * margin;

                        // Resolve font - use name, fallback to Chinese
                        string fontName = "Arial";
                        // Font substitutes another family when a name is not installed, so the
                        // first candidate whose resulting Name matches exactly wins, and Arial is
                        // used if none match.
                        string[] fonts = { config.FontName, "SimHei", "Microsoft YaHei", "SimSun", "Arial" };
                        foreach (string fn in fonts) {
                            try {
                                using (Font testFont = new Font(fn, 10, GraphicsUnit.Point)) {
                                    if (testFont.Name == fn) { fontName = fn; break; }
                                }
                            } catch { }
                        }

                        foreach (PrintLine line in lines) {
                            // An empty or whitespace row draws nothing but advances half its size,
                            // so a 12 pt blank row adds 6 pt.
                            if (string.IsNullOrEmpty(line.Text) || line.Text.Trim() == "") {
                                y += line.SizePt * 0.5f;
                                continue;
                            }

                            FontStyle style = (line.Weight >= 700) ? FontStyle.Bold : FontStyle.Regular;

                            using (Font font = new Font(fontName, line.SizePt, style, GraphicsUnit.Point)) {
                                using (StringFormat format = new StringFormat()) {
                                    // NoWrap keeps each row on one line, and the 1000-point layout
                                    // height leaves room for any single row.
                                    format.FormatFlags = StringFormatFlags.NoWrap;
                                    if (line.Align == "center") format.Alignment = StringAlignment.Center;
                                    else if (line.Align == "right") format.Alignment = StringAlignment.Far;

                                    RectangleF layoutRect = new RectangleF(x, y, width, 1000);
                                    g.DrawString(line.Text, font, Brushes.Black, layoutRect, format);

                                    SizeF size = g.MeasureString(line.Text, font, (int)width, format);
                                    // The cursor moves by the measured height plus 30% of the
                                    // size, so a 12 pt row adds a 3.6 pt gap. HasMorePages is
                                    // never set, so every row lands on one page.
                                    y += size.Height + line.SizePt * 0.3f;
                                }
                            }
                        }
                    };

                    doc.Print();
                } catch (Exception ex) {
                    // A failure is only logged, and the caller gets no sign that the job failed.
                    Console.WriteLine("[Print] Error: " + ex.Message);
                } finally {
                    doc?.Dispose();
                }
            }
        }
    }
}
