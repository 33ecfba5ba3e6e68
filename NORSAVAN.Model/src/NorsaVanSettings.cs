namespace NORSAVAN.Model
{
    /// <summary>
    /// Root settings object; CurrentProfile holds the selected profile name and may be null when
    /// none is chosen.
    /// </summary>
    public class NorsaVanSettings
    {
        /// <summary>
        /// Текущий профиль
        /// </summary>
        public string CurrentProfile { get; set; }
    }
}
