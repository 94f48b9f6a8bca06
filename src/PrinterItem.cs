/*
 * Holds a printer's name, channel and port for a list, and ToString appends one tag for the
 * "niimbot" channel and another for any other channel.
 */
namespace CalvoVan {

    public class PrinterItem {
        public string Name;
        public string Channel;
        public string Port;

        public PrinterItem(string name, string channel, string port) {
            Name = name;
            Channel = channel;
            Port = port;
        }

        public override string ToString() {
            if (Channel == "niimbot") return Name + "  [\u6807\u7b7e]";
            return Name + "  [\u7cfb\u7edf]";
        }
    }
}
