using NORSAVAN.Common.Media;
using NORSAVAN.Model.Enums;

namespace NORSAVAN.Model
{
    /// <summary>
    /// Структура аргументов профиля измерений curve
    /// </summary>
    public class CurveDimensionProfile
    {
        #region Поля Json

        /// <summary>
        /// Нижнее допуска отклонения измеренного расстояния от проектного
        /// </summary>
        public double DimensionToleranceFrom { get; set; }

        /// <summary>
        /// Верхнее допуска отклонения измеренного расстояния от проектного
        /// </summary>
        public double DimensionToleranceTo { get; set; }

        /// <summary>
        /// Цвет выделения размера 
        /// основной надписи, превышающего допуск
        /// </summary>
        public int OutOfDimensionColor { get; set; }

        /// <summary>
        /// Палитра выделения размера 
        /// основной надписи, превышающего допуск
        /// </summary>
        public RGBColor OutOfDimensionColorRGB { get; set; }

        /// <summary>
        /// Выводить проектное расстояние
        /// </summary>
        public int ShowDesignDimension { get; set; }

        /// <summary>
        /// Выводить фактическое расстояние
        /// </summary>
        public int ShowActualDimension { get; set; }      

        /// <summary>
        /// Порядок размеров в основной надписи
        /// </summary>
        public int DimensionOrder { get; set; }

        /// <summary>
        /// Префикс проектного расстояния
        /// </summary>
        public string DesignDimensionPrefix { get; set; }

        /// <summary>
        /// Постфикс проектного расстояния
        /// </summary>
        public string DesignDimensionPostfix { get; set; }

        /// <summary>
        /// Цвет выделения проектного расстояний основной
        /// надписи
        /// </summary>
        public int DesignDimensionColor { get; set; }

        /// <summary>
        /// Палитра выделения проектного расстояния
        /// </summary>
        public RGBColor DesignDimensionColorRGB { get; set; }

        /// <summary>
        /// Префикс фактического размера
        /// </summary>
        public string ActualDimensionPrefix { get; set; }

        /// <summary>
        /// Постфикс фактического размера
        /// </summary>
        public string ActualDimensionPostfix { get; set; }

        /// <summary>
        /// Цвет выделения фактического размера в
        /// основной надписи
        /// </summary>
        public int ActualDimensionColor { get; set; }

        /// <summary>
        /// Цвет выделения фактического размера
        /// </summary>
        public RGBColor ActualDimensionColorRGB { get; set; }

        /// <summary>
        /// Стиль текста
        /// </summary>
        public string TextStyle { get; set; }

        /// <summary>
        /// Слой размещения
        /// </summary>
        public string Layer { get; set; }
                
        #endregion

        /// <summary>
        /// New-profile defaults; UpgradeLegacyDefaultColors reads its replacement colours from a
        /// fresh instance, so edits here change upgrade results.
        /// </summary>
        public CurveDimensionProfile()
        {
            DimensionToleranceFrom = -0.02;
            DimensionToleranceTo = 0.02;
            OutOfDimensionColor = 1;
            OutOfDimensionColorRGB = new RGBColor(255, 0, 0);
            ShowDesignDimension = 1;
            ShowActualDimension = 1;
            DimensionOrder = 0;
            DesignDimensionPrefix = string.Empty;
            DesignDimensionPostfix = string.Empty;
            DesignDimensionColor = 7;
            DesignDimensionColorRGB = new RGBColor(0, 0, 0);
            ActualDimensionPrefix = string.Empty;
            ActualDimensionPostfix = string.Empty;
            ActualDimensionColor = 174;
            ActualDimensionColorRGB = new RGBColor(0, 0, 153);
        }

        /// <summary>
        /// Returns true only when design, actual and out-of-tolerance colours all equal the old
        /// default set; any user change keeps the profile as it is.
        /// </summary>
        public bool UpgradeLegacyDefaultColors()
        {
            // The old set used index 174 for design and 106 for actual; the current defaults are 7
            // and 174.
            if (DesignDimensionColor == 174 &&
                ActualDimensionColor == 106 &&
                OutOfDimensionColor == 1 &&
                DesignDimensionColorRGB == new RGBColor(0, 0, 153) &&
                ActualDimensionColorRGB == new RGBColor(0, 127, 31) &&
                OutOfDimensionColorRGB == new RGBColor(255, 0, 0))
            {
                // Out-of-tolerance colour already matches the current default, so only the design
                // and actual pairs are reassigned.
                var @default = new CurveDimensionProfile();
                DesignDimensionColor = @default.DesignDimensionColor;
                DesignDimensionColorRGB = @default.DesignDimensionColorRGB;
                ActualDimensionColor = @default.ActualDimensionColor;
                ActualDimensionColorRGB = @default.ActualDimensionColorRGB;
                return true;
            }
            return false;
        }
    }
}
