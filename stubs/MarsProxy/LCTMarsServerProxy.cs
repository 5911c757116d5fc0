// Stand-in for the Mars server, which commands the LED sending controllers, and for the
// scanning cards behind them. Neither is rebuilt here: this class keeps a set of simulated
// cards, each with its own register memory, so that DataAccessorMars can run without them.
using System.Collections.Generic;
using System.Linq;

namespace SI.MarsProxy.Mars
{
    public class LCTMarsServerProxy
    {
        private class Card
        {
            public string ControllerName;
            public byte SenderIndex;
            public byte OutputId;
            public ushort Index;
            public Dictionary<uint, byte> Memory = new Dictionary<uint, byte>();
        }

        private readonly List<Card> cards = new List<Card>();

        public static LCTMarsServerProxy Instance { get; } = new LCTMarsServerProxy();

        /// <summary>
        /// Attaches a simulated card to a controller, in the place of the server finding it.
        /// </summary>
        public void AttachCard(string controllerName, byte senderIndex, byte outputId, ushort index)
        {
            lock (cards)
            {
                cards.Add(new Card { ControllerName = controllerName, SenderIndex = senderIndex, OutputId = outputId, Index = index });
            }
        }

        /// <summary>
        /// Writes data at addr into every matching card of the controller; 255, 255 and 65535 match any
        /// sender, output and index. False when no card matched.
        /// </summary>
        public bool WriteData(byte[] data, uint addr, string controllerName, byte senderIndex, byte outputId, ushort index,
            int timeout, string tag, byte deviceType)
        {
            lock (cards)
            {
                List<Card> targets = cards.Where(c => c.ControllerName == controllerName
                    && (senderIndex == byte.MaxValue || c.SenderIndex == senderIndex)
                    && (outputId == byte.MaxValue || c.OutputId == outputId)
                    && (index == ushort.MaxValue || c.Index == index)).ToList();
                foreach (Card card in targets)
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        card.Memory[addr + (uint)i] = data[i];
                    }
                }
                return targets.Count > 0;
            }
        }

        /// <summary>
        /// Reads length bytes at addr from one card (0 where never written); false and null when there is no such card.
        /// </summary>
        public bool ReadData(out byte[] data, uint addr, int length, string controllerName, byte outputId, ushort index,
            int timeout, string tag, byte senderIndex)
        {
            lock (cards)
            {
                Card card = cards.FirstOrDefault(c => c.ControllerName == controllerName
                    && c.SenderIndex == senderIndex && c.OutputId == outputId && c.Index == index);
                data = card == null ? null : new byte[length];
                for (int i = 0; card != null && i < length; i++)
                {
                    card.Memory.TryGetValue(addr + (uint)i, out data[i]);
                }
                return card != null;
            }
        }
    }
}
