using System;
using Newtonsoft.Json.Linq;

namespace SupportAgent.Core
{
    public sealed class PaperTarget
    {
        public static PaperTarget Parse(string paperSize) { throw new NotImplementedException(); }
        public static string KindFor(double widthMm, double heightMm) { throw new NotImplementedException(); }
        public static string TokenFor(double widthMm, double heightMm, string label) { throw new NotImplementedException(); }
        public static string PrinterKind(JArray sizes) { throw new NotImplementedException(); }
        public string Spec { get; }
        public string Describe { get; }
        public string Token { get; }
    }
}
