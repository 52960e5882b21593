using System.Collections.Generic;

namespace SmartCardInfo
{
    /// <summary>
    /// Details of an applet on the card.
    /// </summary>
    public interface IAppletInfo
    {
        int MaxKeyContainers { get; }
    }

    public class AppletInfo : IAppletInfo
    {
        public int MaxKeyContainers { get; set; }
    }

    public class AppletDefinition
    {
        public List<IAppletInfo> Applets { get; set; }
    }

    public class CardFeatures
    {
        public AppletDefinition ActiveAppletDefinition { get; set; }
    }

    /// <summary>
    /// What is known of the card in the reader; the host may leave it unset.
    /// </summary>
    public class CardInfo
    {
        public CardFeatures CardFeatures { get; set; }
    }
}
