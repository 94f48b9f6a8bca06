/*
 * Runs a local HTTP endpoint and converts label template elements into printable data. Start
 * launches a background thread that keeps a listener on the loopback port and hands each request
 * to a thread-pool worker calling HandleRequest. Start, Stop and the loop share the volatile
 * running flag. TemplateToNiimbotElements turns elements into positioned drawing dictionaries.
 * TemplateToLines turns them into sorted PrintLine rows for PrintEngine. Both share
 * ResolveTemplateText for the text values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CalvoVan {

    public partial class HttpServer {
        private HttpListener listener;
        /// <summary>
        /// Written by Start and Stop on caller threads and read by the server thread, so it is
        /// volatile to make a change seen without a lock.
        /// </summary>
        private volatile bool running = false;
        private int port;
        private PrintConfig config;
        private MainForm mainFormRef;
        private Thread serverThread;

        public HttpServer(int port, PrintConfig cfg) {
            this.port = port;
            this.config = cfg;
        }

        public void SetMainForm(MainForm f) { this.mainFormRef = f; }

        public void Start() {
            // A second Start while the flag is set does nothing, so only one server thread runs at
            // a time.
            if (running) return;
            running = true;
            // A background thread does not keep the process alive once the foreground threads end.
            serverThread = new Thread(ServerLoop) { IsBackground = true };
            serverThread.Start();
        }

        private void ServerLoop() {
            // The outer loop rebuilds the listener after any failure for as long as running stays
            // true.
            while (running) {
                try {
                    listener = new HttpListener();
                    // Only loopback prefixes are registered, so requests are accepted only from
                    // this machine.
                    listener.Prefixes.Add("http://localhost:" + port + "/");
                    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    listener.Start();
                    Console.WriteLine("[Server] Listening on http://localhost:" + port);

                    while (running) {
                        // GetContext blocks until a request arrives, and Stop closing the listener
                        // makes it throw, which drops into the catch below.
                        HttpListenerContext ctx = listener.GetContext();
                        // Each loop pass declares its own ctx, so every queued worker gets its own
                        // request. A worker's exception is only logged and never reaches the
                        // accept loop.
                        ThreadPool.QueueUserWorkItem(_ => {
                            try { HandleRequest(ctx); }
                            catch (Exception ex) { Console.WriteLine("[HTTP] " + ex.Message); }
                        });
                    }
                } catch (Exception ex) {
                    Console.WriteLine("[Server] " + ex.Message);
                    // The failed listener is closed so it gives up its prefixes before the next
                    // one is made.
                    try { listener?.Close(); }
                    catch { }
                    // The pause stops a failing start, for example on a busy port, from retrying
                    // in a tight loop.
                    Thread.Sleep(1000);
                }
            }
        }

        public void Stop() {
            // The flag is cleared before the listener closes, so when the blocked GetContext
            // throws, the loop exits instead of retrying.
            running = false;
            try { listener?.Stop(); listener?.Close(); }
            catch { }
        }

        private string ReadBody(HttpListenerRequest req) {
            // The whole body is read as UTF-8, and disposing the reader closes the request stream,
            // so a request's body can be read only once.
            using (StreamReader reader = new StreamReader(req.InputStream, Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }

        // ============================================================
        //  Template Element Processing
        // ============================================================

        private static List<Dictionary<string, object>> TemplateToNiimbotElements(
            List<Dictionary<string, object>> elements,
            Dictionary<string, string> data,
            int paperW, int paperH)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            foreach (Dictionary<string, object> el in elements) {
                // A missing type counts as text, and anything other than line goes through the
                // text path.
                string type = el.ContainsKey("type") ? el["type"]?.ToString() : "text";
                float x = el.ContainsKey("x") ? Convert.ToSingle(el["x"]) : 0;
                float y = el.ContainsKey("y") ? Convert.ToSingle(el["y"]) : 0;
                // Without a width, the element runs to 2 units short of the paper edge: paperW 50
                // and x 5 give 43.
                float w = el.ContainsKey("width") ? Convert.ToSingle(el["width"]) : paperW - x - 2;

                if (type == "line") {
                    // The height defaults to 0.3 and is also sent as the stroke width.
                    float h = el.ContainsKey("height") ? Convert.ToSingle(el["height"]) : 0.3f;
                    result.Add(new Dictionary<string, object> {
                        { "type", "line" }, { "x", x }, { "y", y }, { "width", w }, { "height", h },
                        { "line_width", h }
                    });
                    continue;
                }

                string text = ResolveTemplateText(el, data);
                // A text element that resolves to empty is dropped rather than sent blank.
                if (string.IsNullOrEmpty(text)) continue;

                float fontSize = el.ContainsKey("fontSize") ? Convert.ToSingle(el["fontSize"]) : 3.5f;
                // Without a height, the font size plus 1 is used, so the default 3.5 gives 4.5.
                float textHeight = el.ContainsKey("height") ? Convert.ToSingle(el["height"]) : fontSize + 1f;
                string fontFamily = el.ContainsKey("fontFamily") ? el["fontFamily"]?.ToString() ?? "宋体" : "宋体";
                int fontWeight = el.ContainsKey("fontWeight") ? Convert.ToInt32(el["fontWeight"]) : 400;
                // Either a weight of 600 or more or a true bold flag makes the text bold: weight
                // 700 is bold, and weight 400 with bold true is bold too.
                bool bold = fontWeight >= 600 || (el.ContainsKey("bold") && Convert.ToBoolean(el["bold"]));

                result.Add(new Dictionary<string, object> {
                    { "type", "text" }, { "x", x }, { "y", y }, { "width", w }, { "height", textHeight },
                    { "text", text }, { "font_size", fontSize }, { "fontFamily", fontFamily }, { "bold", bold }
                });
            }

            return result;
        }

        private static string ResolveTemplateText(Dictionary<string, object> el, Dictionary<string, string> data) {
            string type = el.ContainsKey("type") ? el["type"]?.ToString() : "text";

            // The tokens are replaced one by one with zero-padded values, so month 3 becomes 03
            // and minute 5 becomes 05. Replace is case-sensitive, so MM and mm stay distinct.
            if (type == "date") {
                string fmt = el.ContainsKey("dateFormat") ? el["dateFormat"]?.ToString() ?? "YYYY-MM-DD HH:mm" : "YYYY-MM-DD HH:mm";
                DateTime now = DateTime.Now;
                return fmt.Replace("YYYY", now.Year.ToString()).Replace("MM", now.Month.ToString("00"))
                          .Replace("DD", now.Day.ToString("00")).Replace("HH", now.Hour.ToString("00")).Replace("mm", now.Minute.ToString("00"));
            }

            if (type == "serial") {
                string prefix = el.ContainsKey("serialPrefix") ? el["serialPrefix"]?.ToString() ?? "" : "";
                int start = el.ContainsKey("serialStart") ? Convert.ToInt32(el["serialStart"]) : 1;
                int digits = el.ContainsKey("serialDigits") ? Convert.ToInt32(el["serialDigits"]) : 4;
                // The start value is left-padded to the digit count: prefix A, start 7 and 4
                // digits give A0007, and longer numbers are not cut.
                return prefix + (start.ToString().PadLeft(digits, '0'));
            }

            // Try bindVar first
            if (el.ContainsKey("bindVar")) {
                string bindVar = el["bindVar"]?.ToString() ?? "";
                // A binding is used only when its name is non-empty and present in data, otherwise
                // the code falls through to the static content.
                if (!string.IsNullOrEmpty(bindVar) && data.ContainsKey(bindVar)) {
                    string val = data[bindVar] ?? "";
                    bool showLabel = el.ContainsKey("showLabel") && Convert.ToBoolean(el["showLabel"]);
                    string label = el.ContainsKey("label") ? el["label"]?.ToString() ?? "" : "";
                    // With showLabel set, the result is "label: value".
                    return showLabel ? label + ": " + val : val;
                }
            }

            return el.ContainsKey("content") ? el["content"]?.ToString() ?? "" : "";
        }

        private static List<PrintLine> TemplateToLines(List<Dictionary<string, object>> elements, Dictionary<string, string> data, int paperW) {
            List<PrintLine> lines = new List<PrintLine>();

            // The copy is sorted so the caller's list keeps its order.
            List<Dictionary<string, object>> sorted = new List<Dictionary<string, object>>(elements);
            sorted.Sort((a, b) => {
                float ay = a.ContainsKey("y") ? Convert.ToSingle(a["y"]) : 0;
                float by = b.ContainsKey("y") ? Convert.ToSingle(b["y"]) : 0;
                // Elements whose y values are within 1 unit count as one row and are ordered by x:
                // y 10 and 10.8 compare by x, while 10 and 12 compare by y.
                if (Math.Abs(ay - by) > 1f) return ay.CompareTo(by);
                float ax = a.ContainsKey("x") ? Convert.ToSingle(a["x"]) : 0;
                float bx = b.ContainsKey("x") ? Convert.ToSingle(b["x"]) : 0;
                return ax.CompareTo(bx);
            });

            foreach (Dictionary<string, object> el in sorted) {
                string type = el.ContainsKey("type") ? el["type"]?.ToString() : "text";

                if (type == "line") {
                    // A line element becomes a fixed dashed text row at 8 points, not a drawn
                    // stroke.
                    lines.Add(new PrintLine { Text = "--------------------------------", SizePt = 8, Weight = 400, Align = "left" });
                    continue;
                }

                string text = ResolveTemplateText(el, data);
                if (string.IsNullOrEmpty(text)) continue;

                // Here the font size defaults to 12 points, not the 3.5 used in the element path.
                float fontSize = el.ContainsKey("fontSize") ? Convert.ToSingle(el["fontSize"]) : 12;
                // Only the bold flag counts here, not fontWeight, and it maps to 700, the value
                // PrintEngine treats as bold.
                bool bold = el.ContainsKey("bold") && Convert.ToBoolean(el["bold"]);
                string align = el.ContainsKey("align") ? el["align"]?.ToString() ?? "left" : "left";

                lines.Add(new PrintLine {
                    Text = text,
                    SizePt = fontSize,
                    Weight = bold ? 700 : 400,
                    Align = align
                });
            }

            return lines;
        }

        private static void LogPrint(string msg) { Console.WriteLine("[Print] " + msg); }
    }
}
