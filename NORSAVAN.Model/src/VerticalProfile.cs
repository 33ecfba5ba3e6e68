using NORSAVAN.Common.Media;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Model
{
    /// <summary>
    /// Структура аргументов профиля вертикальной планировки
    /// </summary>
    public class VerticalProfile
    {
        /// <summary>
        /// Defaults for a new vertical planning profile; tolerances for top, middle and bottom
        /// markers differ, so each marker is checked against its own limit.
        /// </summary>
        public VerticalProfile()
        {
            // Factor 1000 with precision 0 prints deviations in thousandths, e.g. 0.0134 shows as
            // "13".
            Factor = 1000;
            Precision = 0;
            TopTolerance = 0.015;
            // MiddleTolerance is nullable unlike the others, so code reading it must handle null,
            // e.g. from stored data.
            MiddleTolerance = 0.01;
            BottomTolerance = 0.005;
            VerticalTolerance = 0.015;
            OutOfColor = 1;
            OutOfColorRGB = new RGBColor(255, 0, 0);
            OnePointCorners = 0;
            VerticalDeviations = VerticalDeviationsEnum.FromProject;
            VerticalUnit = VerticalUnitEnum.DrawingUnit;
            // Marker labels are Cyrillic letters matching the В, С and Н named in the property
            // comments; they are text, not the Latin look-alikes.
            TopIndexValue = "В";
            TopColor = 106;
            TopColorRGB = new RGBColor(0, 127, 31);
            // Middle marker is off by default while the bottom marker is on, so a new profile
            // shows top and bottom only.
            HasMiddleMark = 0;
            MiddleIndexValue = "С";
            MiddleColor = 216;
            MiddleColorRGB = new RGBColor(127, 0, 127);
            HasBottomMark = 1;
            BottomIndexValue = "Н";
            BottomColor = 174;
            BottomColorRGB = new RGBColor(0, 0, 153);
            ShowIndexes = 0;
            DifferentPointsLayers = 0;
            ArrowType = ArrowTypeEnum.Open;
            ArrowMarkLocation = ArrowMarkLocationEnum.ToThePoint;
            TextStyle = "Standart";
            TextSize = 0.2;
            AnnotativeBlocks = 1;
            PlaceLabelOnTheSide = 0;
            // Null layer means no layer file is selected.
            Layer = null;
        }

        /// <summary>
        /// Множитель вывода отклонений
        /// </summary>
        public double Factor { get; set; }

        /// <summary>
        /// Точность вывода отклонений
        /// </summary>
        public int Precision { get; set; }

        /// <summary>
        /// Допуск для маркера В
        /// </summary>
        public double TopTolerance { get; set; }

        /// <summary>
        /// Допуск для маркера С
        /// </summary>
        public double? MiddleTolerance { get; set; }

        /// <summary>
        /// Допуск для маркера Н
        /// </summary>
        public double BottomTolerance { get; set; }

        /// <summary>
        /// Допуск вертикали
        /// </summary>
        public double VerticalTolerance { get; set; }

        /// <summary>
        /// Цвет выделения значения отклонения,
        /// превышающего допуск
        /// </summary>
        public int OutOfColor { get; set; }

        /// <summary>
        /// Палитра выделения значения отклонения,
        /// превышающего допуск
        /// </summary>
        public RGBColor OutOfColorRGB { get; set; }
        
        /// <summary>
        /// Дополнительные угловые точки
        /// </summary>
        public int OnePointCorners { get; set; }

        /// <summary>
        /// Источник проектной отметки
        /// </summary>
        public VerticalDeviationsEnum VerticalDeviations { get; set; }

        /// <summary>
        /// Единица информации вертикали
        /// </summary>
        public VerticalUnitEnum VerticalUnit { get; set; }

        /// <summary>
        /// Обозначение маркера В
        /// </summary>
        public string TopIndexValue { get; set; }

        /// <summary>
        /// Цвет выделения отметки вершины иконки
        /// В относительно допуска
        /// </summary>
        public int TopColor { get; set; }

        /// <summary>
        /// Палитра выделения значения отклонения вершины иконки
        /// В относительно допуска
        /// </summary>
        public RGBColor TopColorRGB { get; set; }

        /// <summary>
        /// Создавать маркер С
        /// </summary>
        public int HasMiddleMark { get; set; }

        /// <summary>
        /// Обозначение маркера С
        /// </summary>
        public string MiddleIndexValue { get; set; }

        /// <summary>
        /// Цвет выделения значения отклонения 
        /// средней отметки иконки С
        /// </summary>
        public int MiddleColor { get; set; }

        /// <summary>
        /// Палитра выделения значения отклонения
        /// средней отметки иконки С
        /// </summary>
        public RGBColor MiddleColorRGB { get; set; }

        /// <summary>
        /// Создавать маркер Н
        /// </summary>
        public int HasBottomMark { get; set; }

        /// <summary>
        /// Обозначение маркера Н
        /// </summary>
        public string BottomIndexValue { get; set; }

        /// <summary>
        /// Цвет выделения значения отклонения 
        /// нижней отметки иконки Н
        /// </summary>
        public int BottomColor { get; set; }

        /// <summary>
        /// Палитра выделения значения отклонения
        /// нижней отметки иконки Н
        /// </summary>
        public RGBColor BottomColorRGB { get; set; }
        
        /// <summary>
        /// Показывать обозначения индексов
        /// </summary>
        public int ShowIndexes { get; set; }        
        
        /// <summary>
        /// Разделять пункты по слоям планировки
        /// </summary>
        public int DifferentPointsLayers { get; set; }

        /// <summary>
        /// Тип стрелок для маркеров вертикальной
        /// планировки
        /// </summary>
        public ArrowTypeEnum ArrowType { get; set; }

        /// <summary>
        /// Размещение стрелки положения пункта планировки 
        /// и смещение текста атрибутов пунктов планировки, 
        /// выводимых над или под пунктом. Пункты планировки 
        /// с одинаковыми значениями координат X и Y 
        /// расставляются в одной группе по часовой 
        /// стрелке (пункт с максимальным допуском 
        /// размещается первым).
        /// </summary>
        public ArrowMarkLocationEnum ArrowMarkLocation { get; set; }

        /// <summary>
        /// Стиль текста для основных надписей
        /// </summary>
        public string TextStyle { get; set; }

        /// <summary>
        /// Высота шрифта текста
        /// </summary>
        public double TextSize { get; set; }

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
        /// Слой высот
        /// </summary>
        public string Layer { get; set; }
    }
}
