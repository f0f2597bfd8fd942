using System;

namespace SupportAgent.Core
{
    public static class PaperLoadGuide
    {
        public static bool SaysNoPaper(int printerStatus) { throw new NotImplementedException(); }
        public static PaperLoadKind KindOf(string printer, string driverName) { throw new NotImplementedException(); }
        public static bool PaperJustLoaded(bool sawNoPaper, bool hasPaperNow) { throw new NotImplementedException(); }
    }
}
