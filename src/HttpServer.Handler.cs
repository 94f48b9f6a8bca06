/*
 * Serves the print API over HttpListener: a CORS preflight gets 204, and POST /print has its JSON
 * body read into template elements, variable data and a label size in millimetres. The template
 * then goes either to the label printer manager or, as text lines, to the print engine, depending
 * on the channel of the printer selected in the main window. Reply writes each JSON answer, and
 * the finally block closes the response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;

namespace CalvoVan {

    public partial class HttpServer {

        /// <summary>
        /// The one route, POST /print, prints a template on the printer selected in the window
        /// before it answers. Every answer allows any origin, and the response is closed on every
        /// path.
        /// </summary>
        private void HandleRequest(HttpListenerContext ctx) {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            // Added before the try so that the preflight, the 404, the 400s and the 500s all carry
            // it.
            resp.AddHeader("Access-Control-Allow-Origin", "*");
            try {
                // A browser preflight gets 204 with no body.
                if (req.HttpMethod == "OPTIONS") {
                    resp.AddHeader("Access-Control-Allow-Methods", "POST, OPTIONS");
                    resp.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                    resp.StatusCode = 204;
                    return;
                }
                // Any other method or path, GET /print included, gets a 404 JSON answer.
                if (req.HttpMethod != "POST" || req.Url.AbsolutePath != "/print") {
                    Reply(resp, 404, false, "Not found");
                    return;
                }

                List<Dictionary<string, object>> elements = new List<Dictionary<string, object>>();
                Dictionary<string, string> data = new Dictionary<string, string>();
                int width, height;
                try {
                    // Any parse failure lands in the catch below as a 400 with the exception text:
                    // a body that is not JSON, a missing "elements" key, an element that is not an
                    // object, or a width that cannot be converted.
                    Dictionary<string, object> body = JsonHelper.Parse(ReadBody(req));
                    foreach (object el in (object[])body["elements"])
                        elements.Add((Dictionary<string, object>)el);
                    // "data" may be absent or null. Its values become strings in the invariant
                    // culture, so a price of 12.5 stays "12.5" whatever the machine's culture.
                    if (body.ContainsKey("data") && body["data"] != null)
                        foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)body["data"])
                            data[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                    // A missing width or height falls back to the configured size. Convert.ToInt32
                    // rounds a fractional value to the nearest even integer, so 50.5 gives 50 and
                    // 51.5 gives 52.
                    width = body.ContainsKey("width") ? Convert.ToInt32(body["width"]) : config.LabelWidthMm;
                    height = body.ContainsKey("height") ? Convert.ToInt32(body["height"]) : config.LabelHeightMm;
                } catch (Exception ex) {
                    Reply(resp, 400, false, "请求格式错误: " + ex.Message);
                    return;
                }

                // Both a missing window and an empty selection give null here, which answers 400
                // before anything prints.
                PrinterItem sel = mainFormRef?.GetSelectedPrinter();
                if (sel == null) {
                    Reply(resp, 400, false, "请先选择打印机");
                    return;
                }

                // The label printer reports its own outcome: the tuple's flag picks 200 or 500,
                // and its text becomes the message.
                if (sel.Channel == "niimbot") {
                    Tuple<bool, string> result = NiimbotManager.PrintLabel(sel.Name, sel.Port, width, height, 3, 1, 1, 1,
                        TemplateToNiimbotElements(elements, data, width, height), LogPrint);
                    Reply(resp, result.Item1 ? 200 : 500, result.Item1, result.Item2);
                    return;
                }

                // A copy of the server's config, so concurrent requests never share the printer
                // name or paper size.
                PrintConfig cfg = new PrintConfig {
                    PrinterName = sel.Name, LabelWidthMm = width, LabelHeightMm = height,
                    FontSizePt = config.FontSizePt, TitleSizePt = config.TitleSizePt, FontWeight = config.FontWeight,
                    FontName = config.FontName, MarginMm = config.MarginMm, Orientation = config.Orientation
                };
                // Printing finishes before the answer is sent. An exception from the engine
                // reaches the outer catch and becomes a 500.
                PrintEngine.Print(TemplateToLines(elements, data, width), cfg);
                Reply(resp, 200, true, "打印完成: " + sel.Name);
            } catch (Exception ex) {
                Reply(resp, 500, false, ex.Message);
            } finally {
                resp.Close();
            }
        }

        /// <summary>
        /// Status, content type and length are set before the first write to OutputStream, because
        /// the listener sends the headers at that point.
        /// </summary>
        private static void Reply(HttpListenerResponse resp, int status, bool success, string message) {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonHelper.Serialize(new Dictionary<string, object> {
                { "success", success }, { "message", message }
            }));
            resp.StatusCode = status;
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
