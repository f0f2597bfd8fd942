/*
 * Two immutable value holders for label and receipt stock. Each constructor copies its arguments
 * into get-only properties, so an instance never changes once built. A label layout also carries a
 * count, Across, and a height in millimetres; a receipt roll has only a width.
 */
namespace SupportAgent.Core
{
    public sealed class LabelLayout
    {
        public LabelLayout(int across, string token, double widthMm, double heightMm, string button, string describe)
        {
            Across = across;
            Token = token;
            WidthMm = widthMm;
            HeightMm = heightMm;
            Button = button;
            Describe = describe;
        }

        public int Across { get; }

        public string Token { get; }

        public double WidthMm { get; }

        public double HeightMm { get; }

        public string Button { get; }

        public string Describe { get; }
    }

    public sealed class ReceiptRoll
    {
        public ReceiptRoll(string token, double widthMm, string button, string describe)
        {
            Token = token;
            WidthMm = widthMm;
            Button = button;
            Describe = describe;
        }

        public string Token { get; }

        public double WidthMm { get; }

        public string Button { get; }

        public string Describe { get; }
    }
}
