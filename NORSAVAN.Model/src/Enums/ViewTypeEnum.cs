/*
 * Lists the six view kinds: point, line, vertical, altitude, dimension and curve dimension.
 */
namespace NORSAVAN.Model.Enums
{
    public enum ViewTypeEnum
    {
        Point,
        Line,
        Vertical,
        Altitude,
        Dimension,
        CurveDimension
    }
}
