namespace obviVel.Rhino.UI;

/// <summary>
/// Controls which image version is shown in the preview panel.
/// </summary>
public enum ViewMode
{
    /// <summary>Final generated output.</summary>
    Result,

    /// <summary>Captured Rhino viewport.</summary>
    Source,

    /// <summary>Edge map used for conditioning.</summary>
    Edges,

    /// <summary>Monochrome depth map used for conditioning.</summary>
    Depth,

    /// <summary>Style reference view.</summary>
    Style,

    /// <summary>ID pass view.</summary>
    IdPass
}
