using NORSAVAN.Common.Media;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Model
{
    /// <summary>
    /// Структура аргументов профиля привязки высот
    /// </summary>
    public class AltitudeProfile
    {
        /// <summary>
        /// Нижнее отклонение отметки от проектного
        /// </summary>
        public double ElevationToleranceFrom { get; set; }

        /// <summary>
        /// Верхнее отклонение отметки от проектного
        /// </summary>
        public double ElevationToleranceTo { get; set; }

        /// <summary>
        /// Цвет выделения отметки основной надписи,
        /// превышающей допуск
        /// </summary>
        public int OutOfElevationColor { get; set; }

        /// <summary>
        /// Палитра выделения отметки основной надписи,
        /// превышающей допуск
        /// </summary>
        public RGBColor OutOfElevationColorRGB { get; set; }

        /// <summary>
        /// Метод определения проектной отметки
        /// </summary>
        public DesignMarkEnum DesignMarkType { get; set; }

        /// <summary>
        /// Фиксированная проектная отметка
        /// </summary>
        public double DesignMark { get; set; }

        /// <summary>
        /// Тип объекта проектной информации
        /// </summary>
        public DesignObjectTypeEnum DesignObjectType { get; set; }

        /// <summary>
        /// Тип плоскости
        /// </summary>
        public PlaneTypeEnum PlaneType { get; set; }

        /// <summary>
        /// Тип объекта фактической разбивки
        /// </summary>
        public ActualObjectTypeEnum ActualObjectType { get; set; }

        /// <summary>
        /// Выводить проектную отметку
        /// </summary>
        public int ShowDesignMark { get; set; }

        /// <summary>
        /// Выводить фактическую отметку
        /// </summary>
        public int ShowActualMark { get; set; }

        /// <summary>
        /// Выводить величину отклонения фактической
        /// отметки от проектной
        /// </summary>
        public int ShowDeviationMark { get; set; }

        /// <summary>
        /// Порядок отметок в основной надписи
        /// </summary>
        public int MarksOrder { get; set; }

        /// <summary>
        /// Цвет выделения проектной отметки в основной
        /// надписи
        /// </summary>
        public int DesignMarkColor { get; set; }

        /// <summary>
        /// Палитра выделения проектной отметки
        /// </summary>
        public RGBColor DesignMarkColorRGB { get; set; }

        /// <summary>
        /// Множитель вывода проектной отметки
        /// </summary>
        public double DesignMarkFactor { get; set; }

        /// <summary>
        /// Точность вывода проектной отметки
        /// </summary>
        public int DesignMarkPrecision { get; set; }

        /// <summary>
        /// Цвет выделения фактической отметки в
        /// основной надписи
        /// </summary>
        public int ActualMarkColor { get; set; }

        /// <summary>
        /// Палитра выделения фактической отметки
        /// </summary>
        public RGBColor ActualMarkColorRGB { get; set; }

        /// <summary>
        /// Множитель вывода фактической отметки
        /// </summary>
        public double ActualMarkFactor { get; set; }

        /// <summary>
        /// Точность вывода фактической отметки
        /// </summary>
        public int ActualMarkPrecision { get; set; }

        /// <summary>
        /// Цвет выделения отклонения фактической
        /// отметки в основной надписи
        /// </summary>
        public int DeviationMarkColor { get; set; }

        /// <summary>
        /// Палитра выделения отклонения фактической
        /// отметки
        /// </summary>
        public RGBColor DeviationMarkColorRGB { get; set; }

        /// <summary>
        /// Множитель вывода отклонения фактической
        /// отметки
        /// </summary>
        public double DeviationMarkFactor { get; set; }

        /// <summary>
        /// Точность вывода отклонения фактической
        /// отметки
        /// </summary>
        public int DeviationMarkPrecision { get; set; }

        /// <summary>
        /// Разделять основные надписи по слоям
        /// </summary>
        public int SplitLabels { get; set; }

        /// <summary>
        /// Использовать умное размещение основных надписей
        /// </summary>        
        public int IntelligentPlacement { get; set; }

        /// <summary>
        /// Игнорируемые BDManager выборки для размещения
        /// </summary>
        public string PlacementIgnoredSamples { get; set; } = "[]";

        /// <summary>
        /// Отступы основных надписей от осей
        /// </summary>
        public int TextOffsetEnabled { get; set; }

        /// <summary>
        /// Отображать нулевые отклонения
        /// </summary>
        public ZeroTypeEnum ZeroType { get; set; }

        /// <summary>
        /// Тип отображения меток
        /// </summary>
        public LabelTypeEnum LabelType { get; set; }

        /// <summary>
        /// Стиль текста
        /// </summary>
        public string TextStyle { get; set; }

        /// <summary>
        /// Стиль линии-выноски
        /// </summary>
        public string LeaderStyle { get; set; }

        /// <summary>
        /// Размер шрифта текста основных надписей
        /// </summary>
        public double TextSize { get; set; }

        /// <summary>
        /// Defaults for a new profile; UpgradeLegacyDefaultColors also builds a fresh instance to
        /// read the current default colours, so changing a colour here changes what old profiles
        /// are upgraded to.
        /// </summary>
        public AltitudeProfile()
        {
            // Tolerance band is asymmetric-capable: From is the lower signed bound and To the
            // upper, so -0.02..0.02 accepts deviations up to 0.02 either way.
            ElevationToleranceFrom = -0.02;
            ElevationToleranceTo = 0.02;
            OutOfElevationColor = 1;
            // Each index colour has an RGB twin; the pair should be kept in step when a default
            // changes.
            OutOfElevationColorRGB = new RGBColor(255, 0, 0);
            DesignMarkType = DesignMarkEnum.FromObject;
            DesignMark = 0;
            DesignObjectType = DesignObjectTypeEnum.Area;
            PlaneType = PlaneTypeEnum.TwoPoints;
            ActualObjectType = ActualObjectTypeEnum.PointObjects;
            ShowDesignMark = 1;
            ShowActualMark = 1;
            ShowDeviationMark = 1;
            MarksOrder = 0;
            DesignMarkColor = 7;
            DesignMarkColorRGB = new RGBColor(0, 0, 0);
            DesignMarkFactor = 1;
            DesignMarkPrecision = 3;
            ActualMarkColor = 174;
            ActualMarkColorRGB = new RGBColor(0, 0, 153);
            ActualMarkFactor = 1;
            ActualMarkPrecision = 3;
            DeviationMarkColor = 106;
            DeviationMarkColorRGB = new RGBColor(0, 127, 31);
            // Deviation factor 1000 with precision 0 prints the deviation in thousandths, e.g.
            // 0.0134 becomes "13".
            DeviationMarkFactor = 1000;
            DeviationMarkPrecision = 0;
            SplitLabels = 0;
            IntelligentPlacement = 0;
            TextOffsetEnabled = 1;
            ZeroType = ZeroTypeEnum.PlusZero;
            LabelType = LabelTypeEnum.Callout;
            TextSize = 0.2;
        }

        /// <summary>
        /// Returns true only when every colour still matches the old default set exactly, so a
        /// profile with any user-chosen colour is left untouched; the caller can use the result to
        /// decide whether to save.
        /// </summary>
        public bool UpgradeLegacyDefaultColors()
        {
            // RGBColor values are compared with ==, so the match depends on that operator
            // comparing components rather than references.
            var blackColor = new RGBColor(0, 0, 0);
            if (DesignMarkColor == 256 &&
                ActualMarkColor == 256 &&
                DeviationMarkColor == 256 &&
                OutOfElevationColor == 1 &&
                DesignMarkColorRGB == blackColor &&
                ActualMarkColorRGB == blackColor &&
                DeviationMarkColorRGB == blackColor &&
                OutOfElevationColorRGB == blackColor)
            {
                // Fresh instance supplies the current defaults instead of repeating the literals.
                var @default = new AltitudeProfile();
                DesignMarkColor = @default.DesignMarkColor;
                DesignMarkColorRGB = @default.DesignMarkColorRGB;
                ActualMarkColor = @default.ActualMarkColor;
                ActualMarkColorRGB = @default.ActualMarkColorRGB;
                DeviationMarkColor = @default.DeviationMarkColor;
                DeviationMarkColorRGB = @default.DeviationMarkColorRGB;
                // OutOfElevationColor already equals the current default of 1, so only its RGB
                // twin needs replacing.
                OutOfElevationColorRGB = @default.OutOfElevationColorRGB;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Файл, включающий слой профиля
        /// из папки Layers
        /// </summary>
        public string AltitudeLayer { get; set; }
    }
}
