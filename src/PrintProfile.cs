/*
 * Holds one print setting: page size in millimetres, direct flag, printer, copies (default one).
 */
namespace BraroVo {
    public class PrintProfile {
        public string Key;
        public string Label;
        public bool Direct;
        public int WidthMm, HeightMm;
        public string Printer = "";
        public int Copies = 1;
    }
}
