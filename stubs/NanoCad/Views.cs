// Stand-in for nanoCAD's managed API (Teigha.DatabaseServices views), not the real library.
namespace Teigha.DatabaseServices
{
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public double Height { get; set; } = 297;
        public double Width { get; set; } = 420;
        public Teigha.Geometry.Point2d CenterPoint { get; set; }
    }
}
