/*
 * Lists the two ways to define a plane: by two or three points.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum PlaneTypeEnum
    {
        [Description("По двум точкам")] TwoPoints,
        [Description("По трём точкам")] ThreePoints
    }
}
