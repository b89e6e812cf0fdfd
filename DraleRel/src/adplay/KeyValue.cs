namespace DraleRel.adplay
{
    /// <summary>
    /// Keys raised by XboxInput81. The web bridges' HandleKeyEvent reads 1 as a click (Enter),
    /// 3 as focus next and 4 as focus back; 2 is the back key (KeyInputEvent.VK_B).
    /// </summary>
    internal enum KeyValue
    {
        LEFT = 4,
        RIGHT = 3,
        BUTE = 1,
        ZU = 2,
    }
}
