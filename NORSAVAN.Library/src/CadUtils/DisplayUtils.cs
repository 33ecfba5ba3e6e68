/*
 * Reads the active document's graphics background color and the grid setting; an instance
 * snapshots both when constructed.
 */
using HostMgd.ApplicationServices;
using Teigha.GraphicsSystem;
using NORSAVAN.Common.Media;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using GraphicsSystem = Teigha.GraphicsSystem;

namespace NORSAVAN.Library.CadUtils
{
    class DisplayUtils
    {
        public RGBColor Color { get; }
        public bool IsEnableGrid { get; }

        public DisplayUtils()
        {
            Color = GetDisplayColor();
            IsEnableGrid = CheckEnableGrid();
        }

        public static RGBColor GetDisplayColor()
        {
            // The color comes from the GUI device of the current document's graphics manager.
            GraphicsSystem.Device device = DataProvider.Document.GraphicsManager.GetGUIDevice(new GraphicsKernel());
            return new RGBColor(device.BackgroundColor.R, device.BackgroundColor.G, device.BackgroundColor.B);
        }

        public bool CheckEnableGrid()
        {
            // Any GRIDMODE value other than 0 counts as the grid being on.
            if(HostMgd.ApplicationServices.Application.GetSystemVariable("GRIDMODE").ToString() == "0")
                return false;
            return true;
        }
    }
}
