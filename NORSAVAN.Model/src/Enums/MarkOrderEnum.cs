/*
 * Lists the six orderings of design, actual and deviation values, with explicit non-sequential
 * numbers.
 */
namespace NORSAVAN.Model.Enums
{
    public enum MarkOrderEnum
    {
        DesignActualDeviation = 0,
        DesignDeviationActual = 2,
        ActualDesignDeviation = 1,
        ActualDeviationDesign = 3,
        DeviationDesignActual = 4,
        DeviationActualDesign = 5
    }
}
