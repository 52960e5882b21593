using System;

namespace HSSmartCardProcessor
{
    /// <summary>
    /// Flags a smart card processor plug-in hands back to its host when it is set up.
    /// </summary>
    [Flags]
    public enum SCardProcessorPluginFlags
    {
        Null = 0,
        Default = 1
    }
}
