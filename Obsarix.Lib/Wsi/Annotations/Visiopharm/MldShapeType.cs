/*
 * Shape kinds numbered 0 to 7 explicitly; Polygon, being zero, is the default.
 */
namespace Obsarix.Lib.Wsi.Annotations.Visiopharm
{
    public enum MldShapeType
    {
        Polygon = 0,
        Ellipse = 1,
        Circle = 2,
        PolyLine = 3,
        Line = 4,
        Rectangle = 5,
        Square = 6,
        Text = 7
    }
}
