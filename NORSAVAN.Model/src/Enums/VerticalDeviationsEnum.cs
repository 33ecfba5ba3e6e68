/*
 * Lists two deviation references: from the project or from the vertical.
 */
using System.ComponentModel;

namespace NORSAVAN.Model.Enums
{
    public enum VerticalDeviationsEnum
    {
        [Description("От проекта")] FromProject,
        [Description("От вертикали")] Vertically
    }
}
