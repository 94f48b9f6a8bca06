/*
 * Text to print with its size, weight and alignment.
 */
namespace CalvoVan {

    public class PrintLine {
        public string Text;
        public float SizePt;
        public int Weight;
        public string Align;
    }
}
