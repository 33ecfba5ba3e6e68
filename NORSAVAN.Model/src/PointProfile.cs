using NORSAVAN.Common.Media;
using NORSAVAN.Model.Enums;
using System.Runtime.Serialization;

namespace NORSAVAN.Model
{
    /// <summary>
    /// Структура аргументов профиля разбивки точки снятия
    /// </summary>
    public class PointProfile
    {
        /// <summary>
        /// Размер текста проекта используется для осей 
        /// </summary>
        public int UsePlanTextSize { get; set; } = 1;

        /// <summary>
        /// Смещать стрелку разбивки по высоте элемента
        /// </summary>
        public int UseArrowOffsetForElevation { get; set; } = 1;

        /// <summary>
        /// Defaults for a new profile; UsePlanTextSize and UseArrowOffsetForElevation start at 1
        /// through their initialisers.
        /// </summary>
        public PointProfile()
        {
            // Factor 1000 with precision 0 prints plan deviations in thousandths, e.g. 0.0134
            // shows as "13".
            Factor = 1000;
            Precision = 0;
            PlanColor = 174;
            PlanColorRGB = new RGBColor(0, 0, 153);
            PlanTolerance = 0.02;
            OutOfPlanColor = 1;
            OutOfPlanColorRGB = new RGBColor(255, 0, 0);
            ArrowType = ArrowTypeEnum.Painted;
            ArrowDirection = ArrowDirectionEnum.AlongTheAxes;
            ArrowOffset = 0;
            // "Standart" must match the spelling of the style file name it selects.
            PlanTextStyle = "Standart";
            PlanTextSize = 0.2;
            AnnotativeBlocks = 1;
            PlaceLabelOnTheSide = 0;
            FixAttributePosition = 1;
            HasElevationDeviation = 1;
            ElevationColor = 106;
            ElevationColorRGB = new RGBColor(0, 127, 31);
            ElevationToleranceFrom = -0.02;
            ElevationToleranceTo = 0.02;
            OutOfElevationColor = 1;
            OutOfElevationColorRGB = new RGBColor(255, 0, 0);
            DesignMarkType = DesignMarkEnum.FixedValue;
            DesignMark = 0;
            ZeroType = ZeroTypeEnum.PlusMinusZero;
            LabelType = LabelTypeEnum.Callout;
            TextStyle = "Standart";
            LeaderStyle = "Standart";
            ElevationTextSize = 0.2;
            SplitLabels = 0;
            UseMultipleLayers = 0;
            // Null layer names mean no layer file is selected.
            PlannedLayer = null;
            AltitudeLayer = null;
        }

        /// <summary>
        /// Множитель вывода отклонений фактического
        /// снятия от проектного хода в плане
        /// </summary>
        public double Factor { get; set; }

        /// <summary>
        /// Точность вывода отклонений фактического
        /// снятия от проектного хода в плане
        /// </summary>
        public int Precision { get; set; }

        /// <summary>
        /// Цвет выделения основной надписи с
        /// допустимым отклонением от проекта
        /// </summary>
        public int PlanColor { get; set; }

        /// <summary>
        /// Палитра выделения основной надписи с
        /// допустимым отклонением от проекта 
        /// </summary>
        public RGBColor PlanColorRGB { get; set; }

        /// <summary>
        /// Допуск отклонения в плане
        /// </summary>
        public double PlanTolerance { get; set; }

        /// <summary>
        /// Цвет выделения основной надписи с превышением 
        /// допуска отклонений снятия от проекта в плане
        /// </summary>
        public int OutOfPlanColor { get; set; }

        /// <summary>
        /// Палитра выделения основной надписи с превышением 
        /// допуска отклонений снятия от проекта в плане
        /// </summary>
        public RGBColor OutOfPlanColorRGB { get; set; }

        /// <summary>
        /// Тип маркеров осей
        /// </summary>
        public ArrowTypeEnum ArrowType { get; set; }

        /// <summary>
        /// Ориентация маркеров осей
        /// </summary>
        public ArrowDirectionEnum ArrowDirection { get; set; }

        /// <summary>
        /// Смещение марка от точки снятия вдоль оси на величину
        /// </summary>
        public double ArrowOffset { get; set; }

        /// <summary>
        /// Файл, включающий стили основных надписей в плане
        /// </summary>
        public string PlanTextStyle { get; set; }

        /// <summary>
        /// Высота текста основной надписи в плане
        /// </summary>
        public double PlanTextSize { get; set; }

        /// <summary>
        /// Используем аннотативные блоки
        /// </summary>
        public int AnnotativeBlocks { get; set; }

        /// <summary>
        /// Привязывать низ блока создаваемой разбивки
        /// к центру внешней линии
        /// </summary>
        public int PlaceLabelOnTheSide { get; set; }

        /// <summary>
        /// Фиксировать положение атрибутов при
        /// создании основных надписей
        /// </summary>        
        public int FixAttributePosition { get; set; }

        /// <summary>
        /// Выводить отклонения по высоте
        /// </summary>
        public int HasElevationDeviation { get; set; }

        /// <summary>
        /// Цвет выделения основной надписи для
        /// отклонения по высоте менее допуска
        /// </summary>
        public int ElevationColor { get; set; }

        /// <summary>
        /// Палитра выделения основной надписи для
        /// отклонения по высоте менее допуска
        /// </summary>
        public RGBColor ElevationColorRGB { get; set; }

        /// <summary>
        /// Нижнее допуска отклонения отметки лоцирования
        /// от проектной
        /// </summary>
        public double ElevationToleranceFrom { get; set; }

        /// <summary>
        /// Верхнее допуска отклонения отметки лоцирования
        /// от проектной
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
        /// Отображать нулевые отклонения
        /// </summary>
        public ZeroTypeEnum ZeroType { get; set; }

        /// <summary>
        /// Тип отображения меток
        /// </summary>
        public LabelTypeEnum LabelType { get; set; }
              
        /// <summary>
        /// Файл, включающий стили текста основных надписей
        /// из папки TextStyles
        /// </summary>        
        public string TextStyle { get; set; }

        /// <summary>
        /// Файл, включающий стили выносок основных надписей
        /// из папки LeaderStyles
        /// </summary>
        public string LeaderStyle { get; set; }

        /// <summary>
        /// Высота текста основных надписей в высоте
        /// </summary>
        public double ElevationTextSize { get; set; }

        /// <summary>
        /// Runs before deserialization fills the object, so stored data without UsePlanTextSize
        /// loads as 0 rather than the initialiser's 1; a stored value still wins.
        /// </summary>
        [OnDeserializing]
        private void LoadLegacyDefaults(StreamingContext context)
        {
            // Legacy point profiles keep their former behaviour of not using the plan text size.
            UsePlanTextSize = 0;
        }

        /// <summary>
        /// Использовать умное размещение основных надписей
        /// </summary>        
        public int IntelligentPlacement { get; set; }

        /// <summary>
        /// Игнорируемые BDManager выборки для размещения
        /// </summary>
        public string PlacementIgnoredSamples { get; set; } = "[]";

        /// <summary>
        /// Создавать линии-выноски к точкам снятия
        /// по осям
        /// </summary>
        public int SplitLabels { get; set; }

        /// <summary>
        /// Использовать отдельный слой для каждого текста основной надписи
        /// Если '1' - для каждой основной надписи создается слой "Высота_текст",
        /// где "Высота" - имя файла профиля привязки 'PlannedLayer', а "Текст" - атрибут блока
        /// </summary>
        public int UseMultipleLayers { get; set; }

        /// <summary>
        /// Файл, включающий слой проектной информации
        /// из папки Layers
        /// </summary>
        public string PlannedLayer { get; set; }

        /// <summary>
        /// Файл, включающий слой профиля разбивки
        /// из папки Layers
        /// </summary>
        public string AltitudeLayer { get; set; }
    }
}
