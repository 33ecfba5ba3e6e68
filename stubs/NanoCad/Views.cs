// Stand-in for nanoCAD's managed API (Teigha.DatabaseServices views), not the real library.
namespace Teigha.DatabaseServices
{
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public double Height { get; set; } = 297;
    }
}
