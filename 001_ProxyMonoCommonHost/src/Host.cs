namespace Proxy.Mono.Common.Host
{
    //Host Interfaces
    public enum WindowAppearance
    {
        /// <summary>Hide the window</summary>
        windowHide = 0x0,
        /// <summary>Shows only an icon</summary>
        windowIcon = 0x2,
    }
    /// <summary>
    /// Each value is a distinct bit, so effects combine with bitwise OR even without a Flags
    /// attribute.
    /// </summary>
    public enum VisualEffectsFlags
    {
        veNone = 0x00,
        veActiveDesktop = 0x01,
        veWallPaper = 0x02,
        veMouseEffects = 0x04,
        veFontSmoothing = 0x08,
        veWindowEffects = 0x10,
        veFullDrag = 0x20,
        veScreenSaver = 0x40,
        /// <summary>
        /// Every effect below 0x80, so it equals 0x7F.
        /// </summary>
        v50_veAllEffects = veActiveDesktop | veWallPaper | veMouseEffects | veFontSmoothing | veWindowEffects | veFullDrag | veScreenSaver,
        veAeroGlass = 0x80,
        /// <summary>
        /// Adds glass to the set above, giving 0xFF.
        /// </summary>
        veAllEffects = v50_veAllEffects | veAeroGlass
    }
}
