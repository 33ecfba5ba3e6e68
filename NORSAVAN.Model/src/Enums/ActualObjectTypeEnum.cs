/*
 * Lists the two kinds of actual-object input, each with a Russian display label.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum ActualObjectTypeEnum
    {
        [Description("Точечные объекты")] PointObjects,
        [Description("Аннотация")] Annotation
    }
}
