/*
 * Stand-in for the commercial DevComponents DotNetBar controls: only the style enum, which the
 * xWidgets combo box takes as its Style (085 ViewLogs' designer sets OfficeMobile2014). The style
 * is kept, not drawn.
 */
namespace DevComponents.DotNetBar
{
    public enum eDotNetBarStyle
    {
        OfficeMobile2014
    }
}
