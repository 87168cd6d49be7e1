namespace ChatterBox
{
    /// <summary>
    /// The speaker of a line: character A or character B.
    /// </summary>
    public enum SceneSpeaker
    {
        A,
        B
    }

    /// <summary>
    /// Dialogue is the full window with both portraits; Action is a compact transmission that
    /// shows only the current speaker.
    /// </summary>
    public enum ScenePresentationMode
    {
        Dialogue,
        Action
    }

    public enum PortraitSourceMode
    {
        Instructor,
        Image,
        Kerbal
    }

    /// <summary>
    /// Where the popup sits on the screen.
    /// </summary>
    public enum SceneAnchor
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight
    }

    /// <summary>
    /// How a popup larger than the screen is fitted: Aspect shrinks both sides and keeps the
    /// ratio, Screen clamps each side alone.
    /// </summary>
    public enum ClampToMode
    {
        Aspect,
        Screen
    }

    /// <summary>
    /// Auto puts speaker A's lines on the left and speaker B's on the right.
    /// </summary>
    public enum LineJustify
    {
        Auto,
        Left,
        Center,
        Right
    }
}
