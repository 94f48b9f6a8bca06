// Stand-in for the label printer and its vendor SDK, which are a USB device and a Windows-only
// library that this machine cannot have. It is not a driver: the attached printers come from the
// setting NIIMBOT_PRINTERS ("B21=USB001;D11=USB002"), and each label is drawn as the printer
// would print it and saved as a PNG in the folder NIIMBOT_OUT (default: labels beside the exe).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CalvoVan {

    public static class NiimbotManager {
        private const float DotsPerMm = 8;

        public static Dictionary<string, string> GetPrinters(bool refresh) {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string setting = Environment.GetEnvironmentVariable("NIIMBOT_PRINTERS") ?? "";
            foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] kv = entry.Split(new[] { '=' }, 2);
                result[kv[0].Trim()] = kv.Length > 1 ? kv[1].Trim() : "";
            }
            return result;
        }

        public static Tuple<bool, string> PrintLabel(string printerName, string port, int widthMm, int heightMm,
            int density, int labelType, int printMode, int copies,
            List<Dictionary<string, object>> items, Action<string> log)
        {
            try {
                log("Drawing " + items.Count + " item(s) on " + widthMm + "x" + heightMm + "mm for " + printerName + " (" + port + ")");
                using (Bitmap bmp = new Bitmap((int)(widthMm * DotsPerMm), (int)(heightMm * DotsPerMm)))
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.Clear(Color.White);
                    g.PageUnit = GraphicsUnit.Pixel;
                    foreach (Dictionary<string, object> item in items)
                        DrawItem(g, item);

                    string folder = Environment.GetEnvironmentVariable("NIIMBOT_OUT");
                    if (string.IsNullOrEmpty(folder))
                        folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "labels");
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, printerName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
                    bmp.Save(path, ImageFormat.Png);
                    log("Saved " + path);
                    return Tuple.Create(true, path);
                }
            } catch (Exception ex) {
                log("Failed: " + ex.Message);
                return Tuple.Create(false, ex.Message);
            }
        }

        private static float Mm(Dictionary<string, object> item, string key, float fallback) {
            return (item.ContainsKey(key) ? Convert.ToSingle(item[key]) : fallback) * DotsPerMm;
        }

        private static void DrawItem(Graphics g, Dictionary<string, object> item) {
            string type = item.ContainsKey("type") ? item["type"]?.ToString() : "text";
            RectangleF box = new RectangleF(Mm(item, "x", 0), Mm(item, "y", 0), Mm(item, "width", 0), Mm(item, "height", 0));

            if (type == "line") {
                float thick = Math.Max(1, Mm(item, "line_width", box.Height / DotsPerMm));
                g.FillRectangle(Brushes.Black, box.X, box.Y, box.Width, thick);
                return;
            }

            string text = item.ContainsKey("text") ? item["text"]?.ToString() ?? "" : "";
            using (StringFormat format = new StringFormat()) {
                if (type == "barcode") {
                    // The bars are not drawn: a blank box holds the code's text.
                    g.DrawRectangle(Pens.Black, box.X, box.Y, box.Width, box.Height);
                    format.Alignment = StringAlignment.Center;
                    format.LineAlignment = StringAlignment.Far;
                    using (Font font = new Font(FontFamily.GenericSansSerif, 2.5f * DotsPerMm, GraphicsUnit.Pixel))
                        g.DrawString(text, font, Brushes.Black, box, format);
                    return;
                }

                string align = item.ContainsKey("align") ? item["align"]?.ToString() : "left";
                if (align == "center") format.Alignment = StringAlignment.Center;
                else if (align == "right") format.Alignment = StringAlignment.Far;
                bool bold = item.ContainsKey("bold") && Convert.ToBoolean(item["bold"]);
                string family = item.ContainsKey("fontFamily") ? item["fontFamily"]?.ToString() : "";
                using (Font font = new Font(string.IsNullOrEmpty(family) ? "Arial" : family, Mm(item, "font_size", 3.5f),
                    bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
                    g.DrawString(text, font, Brushes.Black, box, format);
            }
        }
    }
}
