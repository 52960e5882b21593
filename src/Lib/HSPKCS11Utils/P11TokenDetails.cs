using HSPKCS11Wrapper;
using SmartCardInfo;

namespace HSPKCS11Utils
{
    /// <summary>
    /// The slot (card reader) a token sits in.
    /// </summary>
    public class P11SlotDetails
    {
        public uint slotID;
        public CK_SLOT_INFO slotInfo;
    }

    /// <summary>
    /// A token and what is known of its card; cardInfo may be null.
    /// </summary>
    public class P11TokenDetails
    {
        public P11SlotDetails parentSlot;
        public CardInfo cardInfo;
    }
}
