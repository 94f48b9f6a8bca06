/*
 * Print settings and their defaults: printer, label size and margin in millimetres, font sizes in
 * points, weight, font and orientation.
 */
namespace CalvoVan {

    public class PrintConfig {
        public string PrinterName = "";
        public int LabelWidthMm = 70;
        public int LabelHeightMm = 50;
        public int FontSizePt = 12;
        public int TitleSizePt = 16;
        public int FontWeight = 700;
        public string FontName = "SimHei";
        public int MarginMm = 3;
        public string Orientation = "landscape";
    }
}
