using System.Collections.Generic;

namespace SupportAgent.Core
{
    /// <summary>Найденный в локальной сети адрес — принтер или что-то другое.</summary>
    public sealed class LanFound
    {
        /// <summary>
        /// Only a name or a detected protocol identifies a device; without them the entry counts as
        /// unidentified.
        /// </summary>
        public LanFound(string address, string name, bool escPos, string via, string hint = null, bool label = false)
        {
            Address = address;
            Name = name;
            EscPos = escPos;
            Via = via;
            Hint = hint;
            Label = label;
        }
        public bool Label { get; }
        /// <summary>Нет ни имени, ни признаков ESC/POS или этикеточного принтера.</summary>
        public bool Unidentified => Name == null && !EscPos && !Label;
        public string Hint { get; }
        public string Address { get; }
        public string Name { get; }
        public bool EscPos { get; }
        public string Via { get; }
    }

    public sealed class LanScanResult
    {
        public LanScanResult(List<LanFound> found, List<string> networks, int tried, List<string> arp)
        {
            Found = found;
            Networks = networks;
            Tried = tried;
            Arp = arp;
        }
        /// <summary>
        /// Devices found by the scan, printers and other hosts alike.
        /// </summary>
        public List<LanFound> Found { get; }
        /// <summary>Просмотренные сети — подсказка в сообщении «ничего не найдено».</summary>
        public List<string> Networks { get; }
        /// <summary>
        /// Number of addresses probed during the scan, reported alongside an empty result.
        /// </summary>
        public int Tried { get; }
        /// <summary>Живые адреса без отпечатков — показать «вот кто тут есть» в сообщении «ничего не найдено».</summary>
        public List<string> Arp { get; }
    }
}
